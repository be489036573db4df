/*
 * Admin dropdown listing translation specializations from AldalixHubService's offline list, with
 * the saved specialization name preselected. The setter stores the saved name, AddItems builds the
 * items, and the getter returns the selected item's value, which is the specialization's name.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Web.PropertyControls;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services;

namespace Aldalix.AutoConnect.Episerver11.Settings.Controls
{
    public class SpecializationSelectorPropertyControl : PropertySelectControlBase
    {
        private string _value;
        private readonly List<Specialization> _specializations;

        public SpecializationSelectorPropertyControl()
        {
            // The service is created with null for all five arguments, and only its offline
            // specialization list is read, once per control instance.
            var aldalixHubService = new AldalixHubService(null, null, null, null, null);
            _specializations = aldalixHubService.GetOfflineSpecializations();
        }

        protected override bool ShouldCreateDefaultControls()
        {
            return false;
        }

        public string DropDownListValue
        {
            get
            {
                return EditControl.SelectedValue;
            }
            set
            {
                _value = value;
            }
        }

        protected override void CreateChildControls()
        {
            AddItems();
        }

        private void AddItems()
        {
            EditControl = new DropDownList { EnableViewState = false };
            ApplyControlAttributes(EditControl);
            EditControl.Style[@"display"] = @"inline";
            foreach (var specialization in _specializations)
            {
                // Compares the saved value with name exactly, case included. When nothing matches,
                // no item is marked selected.
                var item = new ListItem(specialization.localizedname, specialization.name) { Selected = (_value == specialization.name) };
                EditControl.Items.Add(item);
            }

            Controls.Add(EditControl);
        }
    }
}
