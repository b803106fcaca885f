namespace LoginToCalmeRel
{
    partial class RefreshConnection : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        public RefreshConnection()
        {
            InitializeComponent();
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.tab1 = new Microsoft.Office.Tools.Ribbon.RibbonTab();
            this.groupConnections = new Microsoft.Office.Tools.Ribbon.RibbonGroup();
            this.buttonAddConnection = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.buttonImportConnection = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.buttonEditConnections = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.groupRefresh = new Microsoft.Office.Tools.Ribbon.RibbonGroup();
            this.buttonRefreshSelected = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.buttonRefreshAll = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.buttonScheduleRefresh = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            this.labelLastRefreshed = new Microsoft.Office.Tools.Ribbon.RibbonLabel();
            this.groupFilter = new Microsoft.Office.Tools.Ribbon.RibbonGroup();
            this.buttonFilterData = new Microsoft.Office.Tools.Ribbon.RibbonButton();
            // 
            // tab1
            // 
            this.tab1.Groups.Add(this.groupConnections);
            this.tab1.Groups.Add(this.groupRefresh);
            this.tab1.Groups.Add(this.groupFilter);
            this.tab1.Label = "CalmeRel";
            this.tab1.Name = "tab1";
            // 
            // groupConnections
            // 
            this.groupConnections.Items.Add(this.buttonAddConnection);
            this.groupConnections.Items.Add(this.buttonImportConnection);
            this.groupConnections.Items.Add(this.buttonEditConnections);
            this.groupConnections.Label = "Connections";
            this.groupConnections.Name = "groupConnections";
            // 
            // buttonAddConnection
            // 
            this.buttonAddConnection.Label = "Add Connection";
            this.buttonAddConnection.Name = "buttonAddConnection";
            this.buttonAddConnection.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonAddConnection_Click);
            // 
            // buttonImportConnection
            // 
            this.buttonImportConnection.Label = "Import Connection File";
            this.buttonImportConnection.Name = "buttonImportConnection";
            this.buttonImportConnection.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonImportConnection_Click);
            // 
            // buttonEditConnections
            // 
            this.buttonEditConnections.Label = "Edit Connections";
            this.buttonEditConnections.Name = "buttonEditConnections";
            this.buttonEditConnections.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonEditConnections_Click);
            // 
            // groupRefresh
            // 
            this.groupRefresh.Items.Add(this.buttonRefreshSelected);
            this.groupRefresh.Items.Add(this.buttonRefreshAll);
            this.groupRefresh.Items.Add(this.buttonScheduleRefresh);
            this.groupRefresh.Items.Add(this.labelLastRefreshed);
            this.groupRefresh.Label = "Refresh";
            this.groupRefresh.Name = "groupRefresh";
            // 
            // buttonRefreshSelected
            // 
            this.buttonRefreshSelected.Label = "Refresh Selected";
            this.buttonRefreshSelected.Name = "buttonRefreshSelected";
            this.buttonRefreshSelected.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonRefreshSelected_Click);
            // 
            // buttonRefreshAll
            // 
            this.buttonRefreshAll.Label = "Refresh All";
            this.buttonRefreshAll.Name = "buttonRefreshAll";
            this.buttonRefreshAll.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonRefreshAll_Click);
            // 
            // buttonScheduleRefresh
            // 
            this.buttonScheduleRefresh.Label = "Schedule Refresh";
            this.buttonScheduleRefresh.Name = "buttonScheduleRefresh";
            this.buttonScheduleRefresh.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonScheduleRefresh_Click);
            // 
            // labelLastRefreshed
            // 
            this.labelLastRefreshed.Label = "Last Refreshed: NA";
            this.labelLastRefreshed.Name = "labelLastRefreshed";
            // 
            // groupFilter
            // 
            this.groupFilter.Items.Add(this.buttonFilterData);
            this.groupFilter.Label = "Filter";
            this.groupFilter.Name = "groupFilter";
            // 
            // buttonFilterData
            // 
            this.buttonFilterData.Label = "Filter Data";
            this.buttonFilterData.Name = "buttonFilterData";
            this.buttonFilterData.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonFilterData_Click);
            // 
            // RefreshConnection
            // 
            this.Name = "RefreshConnection";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.RefreshConnection_Load);
        }

        #endregion

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupConnections;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonAddConnection;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonImportConnection;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonEditConnections;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupRefresh;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonRefreshSelected;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonRefreshAll;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonScheduleRefresh;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel labelLastRefreshed;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupFilter;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonFilterData;
    }
}
