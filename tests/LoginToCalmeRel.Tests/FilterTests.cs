using CalmeRelServerStandIn;
using LoginToCalmeRel.Forms;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    public class FilterTests : IDisposable
    {
        /// <summary>
        /// These are the unique names of the levels the filters target, in the same form the
        /// manager and the row fields use.
        /// </summary>
        private const string City = "[Geography].[Geography].[City]";
        private const string Color = "[Product].[Color].[Color]";

        private readonly StandInServer server;
        private readonly Workbook wb;
        private readonly PivotTable pt;
        /// <summary>
        /// The same manager serves every dialog a test opens and also the direct ApplyValueFilter
        /// calls, so a filter set one way shows up the other way.
        /// </summary>
        private readonly PivotTableManager manager = new PivotTableManager(new Helper());
        /// <summary>
        /// Every opened form is kept here so that Dispose can free it.
        /// </summary>
        private readonly List<Form> forms = new List<Form>();

        // A signed-in CalmeRel pivot on the stand-in server's Sales cube, with Geography on Rows.
        public FilterTests()
        {
            // No message loop runs here, so the form's awaits must not be posted to one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            server = StartServer(new ServerOptions());
            // The access token from signing in becomes the password in the connection string
            // below.
            string token = SignIn(server).access;

            wb = new Microsoft.Office.Interop.Excel.Application().Workbooks.Add();
            var cs = new ConnectionBuilder().BuildConnectionString(Root(server) + "/xmla?passwordAsJwt=true", "Sales", "Sales", "alice@example.com", token);
            // The connection is a cube connection on the Sales cube, and the pivot cache is built
            // from it.
            var conn = wb.Connections.Add2("Sales", "", cs, "Sales", XlCmdType.xlCmdCube);
            var ws = (Worksheet)wb.Worksheets[1];
            ((_Worksheet)ws).PivotTables().Add(wb.PivotCaches().Create(XlPivotTableSourceType.xlExternal, conn), ws.Cells[1, 1], "PivotTable1");
            pt = (PivotTable)((_Worksheet)ws).PivotTables(1);
            // Putting Geography on Rows makes its City and Region levels row fields, which Visible
            // and the Exclude checks depend on.
            pt.CubeFields["[Geography].[Geography]"].Orientation = XlPivotFieldOrientation.xlRowField;
        }

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            // The manager keeps per-workbook state statically, so it has to be cleared or it would
            // carry over into the next test.
            PivotTableManager.ForgetWorkbookState(wb);
            server.Stop();
        }

        private async Task<FilterDataForm> OpenDialog()
        {
            var form = new FilterDataForm(manager, wb, pt);
            forms.Add(form);
            // A form whose load failed is never handed to a test.
            Assert.True(await form.LoadAsync());
            return form;
        }

        private static void PickField(Form form, string label)
        {
            var combo = Find<ComboBox>(form, "cboField");
            // FindStringExact gives -1 for a label that is not listed, and the assert then fails
            // at once instead of leaving no field picked.
            combo.SelectedIndex = combo.FindStringExact(label);
            Assert.NotEqual(-1, combo.SelectedIndex);
        }

        private string[] Visible(string level)
        {
            // Single throws if the level is not exactly one row field, so a level not on Rows
            // fails here.
            var field = pt.RowFields.Cast<PivotField>().Single(f => f.Name == level);
            // The list is 1-based; Mono's LINQ can't take such an array, so it is walked by hand.
            var names = new List<string>();
            // The list holds member unique names, and these are compared as strings.
            foreach (object o in (Array)field.VisibleItemsList) names.Add(o.ToString());
            return names.ToArray();
        }

        [Fact]
        public async Task IncludingTwoValuesFiltersTheFieldAndReopensAsAChip()
        {
            var form = await OpenDialog();
            PickField(form, "Geography - City");
            Find<TextBox>(form, "txtValues").Text = "Boston\r\nSeattle";
            Assert.True(await form.ApplyAsync());

            // The visible items are member keys, not captions: Boston and Seattle become &[10] and
            // &[20] under the City level.
            Assert.Equal(new[] { City + ".&[10]", City + ".&[20]" }, Visible(City));
            // A second dialog must read the applied filter back as exactly one chip.
            var chip = Find<FlowLayoutPanel>(await OpenDialog(), "flowChips").Controls.Cast<Control>().Single();
            Assert.Equal("City: Boston, Seattle", chip.Text);
        }

        [Fact]
        public async Task TheChipsCrossRemovesTheFilter()
        {
            // The filter is applied through the manager alone, so the dialog sees it only through
            // the shared state and the pivot.
            await manager.ApplyValueFilter(wb, pt, City, new[] { "Boston" });
            var form = await OpenDialog();
            form.RemoveFilter(City);

            // Removal has to clear both the pivot's visible list and the dialog's chips.
            Assert.Empty(Visible(City));
            Assert.Empty(Find<FlowLayoutPanel>(form, "flowChips").Controls);
        }

        [Fact]
        public async Task OkNeedsAFieldAndValuesAndExcludeTakesOneValue()
        {
            var form = await OpenDialog();
            var ok = Find<Button>(form, "buttonOk");
            Assert.False(ok.Enabled);                       // no field
            PickField(form, "Geography - City");
            Assert.False(ok.Enabled);                       // no values
            Find<RadioButton>(form, "radioExclude").Checked = true;
            Find<TextBox>(form, "txtValues").Text = "Boston\nSeattle";
            Assert.False(ok.Enabled);                       // exclude takes one value
            // With " boston " trimmed and compared without regard to case, the two lines make one
            // value, so Exclude accepts them.
            Find<TextBox>(form, "txtValues").Text = "Boston\n boston ";
            Assert.True(ok.Enabled);                        // the same value twice counts once
            // The reason helper is also checked directly: a false first argument gives OkNoField,
            // and a true first argument with a false fourth gives OkDormantExclude.
            Assert.Same(DisabledReasons.OkNoField, DisabledReasons.ForFilterOk(false, true, true, false, true));
            Assert.Same(DisabledReasons.OkDormantExclude, DisabledReasons.ForFilterOk(true, true, true, false, true));
        }

        [Fact]
        public async Task ExcludeIsOnlyForRowsOrColumnsFieldsAndAFiltersModeIsFixed()
        {
            var form = await OpenDialog();
            var combo = Find<ComboBox>(form, "cboField");
            var exclude = Find<RadioButton>(form, "radioExclude");
            // Year is not Excel-filterable, so it is never offered.
            Assert.DoesNotContain(combo.Items.Cast<object>(), i => i.ToString() == "Year");
            // Color is not a row field, so Exclude stays disabled for it.
            PickField(form, "Color");
            Assert.False(exclude.Enabled);
            PickField(form, "Geography - City");
            exclude.Checked = true;
            // Once Exclude is checked, only Rows levels are offered, which here are the two
            // Geography levels.
            Assert.Equal(new[] { "Geography - City", "Geography - Region" }, combo.Items.Cast<object>().Select(i => i.ToString()));

            // Passing true as the last argument applies the filter as Exclude, as the checked
            // radio below confirms.
            await manager.ApplyValueFilter(wb, pt, City, new[] { "Boston" }, null, true);
            form = await OpenDialog();
            form.SelectFilter(City);
            Assert.True(Find<RadioButton>(form, "radioExclude").Checked);
            // For a field that already has a filter, the mode cannot be switched, so Include is
            // disabled.
            Assert.False(Find<RadioButton>(form, "radioInclude").Enabled);
            Assert.Equal("Boston", Find<TextBox>(form, "txtValues").Text);
            Assert.DoesNotContain(Find<ComboBox>(form, "cboField").Items.Cast<object>(), i => i.ToString() == "Geography - City");
        }

        [Fact]
        public async Task PickedCellsFillTheValuesUntilTheUserTypesOverThem()
        {
            var ws = (Worksheet)wb.Worksheets[1];
            // A sheet cell outside the pivot holds the value that PickCells should take from the
            // selection.
            ws.Cells[20, 5].Value2 = "Boston";
            ws.Cells[20, 5].Select();
            var form = await OpenDialog();
            form.PickCells();
            Assert.Equal("Boston", Find<TextBox>(form, "txtValues").Text);
            Assert.Equal("From Sheet1!$E$20", Find<Label>(form, "lblSource").Text);
            Find<TextBox>(form, "txtValues").Text = "Seattle";
            // Typing over the picked values clears the source label.
            Assert.Equal("", Find<Label>(form, "lblSource").Text);
            // A filter's range is kept by level, and a two-part member reference names its level too.
            Assert.Equal("[Store Geography].[Store City]", PivotTableManager.DeriveLevelFromMemberUName("[Store Geography].[Store City].&[Hoffman Estates]"));
        }
    }
}
