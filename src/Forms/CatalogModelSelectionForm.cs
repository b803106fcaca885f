/*
 * Lets the user pick a catalog and then one of its models, exposing both ids through
 * SelectedCatalogId and SelectedModelId when closed with OK. Choosing a catalog fetches its models
 * asynchronously through the metadata service with the XMLA url and token, caching them per
 * catalog id so revisits skip the call. While loading or after a failure the model combo holds a
 * text placeholder, and it and the Next button are disabled with a reason through disabledTips.
 * Both combos are owner-drawn so items too wide for the list show in a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;

namespace LoginToCalmeRel.Forms
{
    public partial class CatalogModelSelectionForm : Form
    {
        public string SelectedCatalogId { get; private set; }
        public string SelectedModelId { get; private set; }

        private readonly CalmeRelMetadataService metadataService;
        private readonly string engineXmlaUrl;
        private readonly string accessToken;
        /// <summary>
        /// Models per catalog id; an entry is written after every successful fetch, even an empty
        /// one, but not after a failed one, so a failed catalog is fetched again when reselected.
        /// </summary>
        private readonly Dictionary<string, List<Model>> cachedModels;
        /// <summary>
        /// One tooltip shared by both combos for overlong item text; hidden when a dropdown closes
        /// or the mouse leaves the combo.
        /// </summary>
        private readonly ToolTip comboBoxToolTip;

        private readonly DisabledReasonToolTip disabledTips = new DisabledReasonToolTip();

        public CatalogModelSelectionForm(
          List<Catalog> catalogs,
          CalmeRelMetadataService metadataService,
          string engineXmlaUrl,
          string accessToken)
        {
            InitializeComponent();
            this.Font = SystemFonts.MessageBoxFont;

            this.metadataService = metadataService;
            this.engineXmlaUrl = engineXmlaUrl;
            this.accessToken = accessToken;
            cachedModels = new Dictionary<string, List<Model>>();

            // Initialize tooltip
            comboBoxToolTip = new ToolTip
            {
                AutoPopDelay = 10000,
                InitialDelay = 400,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // Set up tooltips
            SetupComboBoxTooltips(comboBoxCatalogs);
            SetupComboBoxTooltips(comboBoxModels);

            // Subscribed before the list is bound so the first selection made by binding goes
            // through the same model-loading path as a user's choice.
            comboBoxCatalogs.SelectedIndexChanged += ComboBoxCatalogs_SelectedIndexChanged;
            comboBoxCatalogs.DataSource = catalogs;
            comboBoxCatalogs.DisplayMember = nameof(Catalog.Name);
            comboBoxCatalogs.ValueMember = nameof(Catalog.Id);
        }

        private void SetupComboBoxTooltips(ComboBox comboBox)
        {
            // DrawItem only fires for owner-drawn combos, so this mode is what lets
            // ComboBox_DrawItem paint items and raise the overflow tooltip.
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.DrawItem += ComboBox_DrawItem;
            comboBox.DropDownClosed += ComboBox_DropDownClosed;
            comboBox.MouseLeave += ComboBox_MouseLeave;
        }

        /// <summary>
        /// Undoes SetupComboBoxTooltips; Dispose calls it for both combos.
        /// </summary>
        private void CleanupComboBoxTooltips(ComboBox comboBox)
        {
            comboBox.DrawItem -= ComboBox_DrawItem;
            comboBox.DropDownClosed -= ComboBox_DropDownClosed;
            comboBox.MouseLeave -= ComboBox_MouseLeave;
        }

        /// <summary>
        /// Paints the item normally, then, for the highlighted item of an open list, compares
        /// measured text width with item width: text measuring 340 pixels in a 280-pixel item shows
        /// in full five pixels right of the combo, at the item's height, for five seconds, while
        /// text that fits hides the tooltip.
        /// </summary>
        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw, such as with an empty list.
            if (e.Index < 0) return;

            ComboBox comboBox = (ComboBox)sender;
            string itemText = comboBox.GetItemText(comboBox.Items[e.Index]);

            // Draw background highlighting if selected
            e.DrawBackground();

            // Draw the text
            using (SolidBrush brush = new SolidBrush(e.ForeColor))
            {
                e.Graphics.DrawString(itemText, e.Font, brush, e.Bounds, StringFormat.GenericDefault);
            }

            e.DrawFocusRectangle();

            // Show tooltip only for the item under the mouse
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected && comboBox.DroppedDown)
            {
                // Calculate if text is wider than the item
                SizeF textSize = e.Graphics.MeasureString(itemText, e.Font);
                if (textSize.Width > e.Bounds.Width)
                {
                    // Show tooltip to the right of the item
                    int tooltipY = Math.Max(0, e.Bounds.Y);
                    comboBoxToolTip.Show(itemText, comboBox, comboBox.Width + 5, tooltipY, 5000);
                }
                else
                {
                    comboBoxToolTip.Hide(comboBox);
                }
            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            comboBoxToolTip.Hide((Control)sender);
        }

        private void ComboBox_MouseLeave(object sender, EventArgs e)
        {
            comboBoxToolTip.Hide((Control)sender);
        }

        /// <summary>
        /// The outer catch logs and reports anything the inner one does not handle, since an
        /// exception leaving an async void handler has no caller to return to.
        /// </summary>
        private async void ComboBoxCatalogs_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (comboBoxCatalogs.SelectedItem is Catalog selectedCatalog)
                {
                    // A cached catalog skips the placeholder, the disabling and the fetch
                    // entirely.
                    if (cachedModels.TryGetValue(selectedCatalog.Id, out var cached))
                    {
                        ShowModels(cached);
                        return;
                    }

                    // Disable Connect/picker while we load models
                    disabledTips.SetDisabled(comboBoxModels, DisabledReasons.ModelsLoading);
                    disabledTips.SetDisabled(buttonConnect, DisabledReasons.ModelsLoading);

                    // Show loading message in the combo
                    comboBoxModels.DataSource = null;
                    // DataSource is cleared first because Items cannot be edited while the combo
                    // is bound.
                    comboBoxModels.Items.Clear();
                    comboBoxModels.Items.Add("Loading models...");
                    comboBoxModels.SelectedIndex = 0;

                    try
                    {
                        Logger.LogInfo($"Fetching models for catalog: {selectedCatalog.Id}");
                        var models = await metadataService.GetModelsForCatalog(
                            engineXmlaUrl,
                            selectedCatalog.Id,
                            accessToken);

                        // The result is cached before the selection check below, so a load
                        // finishing after the user moved on still spares a later fetch; a null
                        // result is stored as an empty list.
                        Logger.LogInfo($"Successfully fetched {models?.Count ?? 0} models for catalog: {selectedCatalog.Id}");

                        // Cache results even if empty (so we don't repeatedly refetch)
                        cachedModels[selectedCatalog.Id] = models ?? new List<Model>();

                        // Make sure the user didn't switch catalogs while we were loading
                        if (!IsStillSelected(selectedCatalog))
                            return;

                        // Clear the loading message
                        comboBoxModels.Items.Clear();

                        // Show the models and update the disabled states
                        ShowModels(cachedModels[selectedCatalog.Id]);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"Error loading models for catalog {selectedCatalog.Id}", ex);

                        // If another catalog is now selected, its own load owns the model combo,
                        // so this stale failure leaves the UI alone and shows no message.
                        if (!IsStillSelected(selectedCatalog))
                            return;

                        // Show error in the combo and disable everything
                        comboBoxModels.Items.Clear();
                        comboBoxModels.Items.Add("Error loading models");
                        comboBoxModels.SelectedIndex = 0;

                        disabledTips.SetDisabled(comboBoxModels, DisabledReasons.ModelsFailedToLoad);
                        disabledTips.SetDisabled(buttonConnect, DisabledReasons.ModelsFailedToLoad);

                        MessageBox.Show(
                            $"Failed to load models for catalog '{selectedCatalog.Name}':\n{ex.Message}",
                            "Error Loading Models",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Unhandled exception in ComboBoxCatalogs_SelectedIndexChanged", ex);
                MessageBox.Show(
                    $"An unexpected error occurred: {ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Compares references, which holds because SelectedItem returns the same Catalog objects
        /// that were bound.
        /// </summary>
        private bool IsStillSelected(Catalog catalog) // Returns True when the user is still on the catalog they chose.
        {
            return comboBoxCatalogs.SelectedItem == catalog;
        }

        private void ShowModels(List<Model> models)
        {
            // Rebinding replaces any placeholder string, showing Name and using Id as the value.
            comboBoxModels.DataSource = models;
            comboBoxModels.DisplayMember = nameof(Model.Name);
            comboBoxModels.ValueMember = nameof(Model.Id);

            // Enable model picker
            disabledTips.SetDisabled(comboBoxModels, reason: null);

            // Connect stays enabled only if there are models to connect to;
            // otherwise show CatalogHasNoModels.
            disabledTips.SetDisabled(buttonConnect,
                models.Count > 0 ? null : DisabledReasons.CatalogHasNoModels);
        }

        /// <summary>
        /// Acts only when both selections are real objects: while the model combo shows a loading
        /// or error string, SelectedItem is not a Model and the click does nothing.
        /// </summary>
        private void buttonConnect_Click(object sender, EventArgs e)
        {
            if (comboBoxCatalogs.SelectedItem is Catalog selectedCatalog &&
                comboBoxModels.SelectedItem is Model selectedModel)
            {
                SelectedCatalogId = selectedCatalog.Id;
                SelectedModelId = selectedModel.Id;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Detaches every handler attached in the constructor and disposes both tooltip helpers and
        /// the designer container before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clean up event handlers
                CleanupComboBoxTooltips(comboBoxCatalogs);
                CleanupComboBoxTooltips(comboBoxModels);
                comboBoxCatalogs.SelectedIndexChanged -= ComboBoxCatalogs_SelectedIndexChanged;

                // Dispose tooltip
                comboBoxToolTip?.Dispose();


                disabledTips?.Dispose();
                components?.Dispose();

            }
            base.Dispose(disposing);
        }
    }
}
