/*
 * Admin control that shows every tab definition as a checkbox, three per row and sorted by
 * localized name, and stores the choice as comma-separated tab IDs. The saved string arrives
 * through the CheckboxListValue setter before CreateChildControls builds the list, and the getter
 * joins the checked items' values.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web.PropertyControls;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Aldalix.AutoConnect.Episerver11.Settings.Controls
{
    public class TabSelectorPropertyControl : PropertySelectMultipleControlBase
    {
        private readonly ITabDefinitionRepository _tabDefinitionRepository;
        private string _value;

        public TabSelectorPropertyControl()
        {
            _tabDefinitionRepository = ServiceLocator.Current.GetInstance<ITabDefinitionRepository>();
        }

        protected override bool ShouldCreateDefaultControls()
        {
            return false;
        }

        public string CheckboxListValue
        {
            get
            {
                // Depends on EditControl having been built. With no box checked, the result is an
                // empty string.
                var retVal = new List<string>();
                foreach (ListItem item in EditControl.Items)
                {
                    if (item.Selected)
                    {
                        retVal.Add(item.Value);
                    }
                }

                return string.Join(@",", retVal);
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
            EditControl = new CheckBoxList { EnableViewState = false };
            ApplyControlAttributes(EditControl);
            EditControl.RepeatColumns = 3;
            EditControl.Style[@"display"] = @"inline";
            var tabs = _tabDefinitionRepository.List();
            var values = new List<string>();
            if (!string.IsNullOrEmpty(_value))
            {
                // The split does not trim. A saved "2,4" checks tabs 2 and 4, while "2, 4" checks
                // only tab 2.
                values = _value.Split(',').ToList();
            }

            foreach (var t in tabs.OrderBy(t => t.LocalizedName))
            {
                // Item values are the tab IDs as text, so the getter's output can be split and
                // matched here on the next load.
                var tab = new ListItem(t.LocalizedName, t.ID.ToString()) { Selected = values.Contains(t.ID.ToString()) };
                EditControl.Items.Add(tab);
            }

            Controls.Add(EditControl);
        }
    }
}
