/*
 * One catalog; XmlParser fills both Id and Name from the same CATALOG_NAME value.
 */
namespace LoginToCalmeRel.Models
{
    public class Catalog
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
