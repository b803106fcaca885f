/*
 * Id and display name of one data model offered for selection.
 */
namespace LoginToCalmeRel.Models
{
    public class Model
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
