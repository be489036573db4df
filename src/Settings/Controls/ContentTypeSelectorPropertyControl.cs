/*
 * Admin control that offers every content type as a checkbox in a three-column list and exchanges
 * the selection as a comma-separated string of content type IDs. The saved string reaches the
 * CheckboxListValue setter, CreateChildControls builds the list with those IDs checked, and the
 * getter reads the checked items back. The setter must therefore run before the child controls are
 * built, or the saved choices do not show.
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
    public class ContentTypeSelectorPropertyControl : PropertySelectMultipleControlBase
    {
        private readonly IContentTypeRepository _contentTypeRepository;
        private string _value;

        public ContentTypeSelectorPropertyControl()
        {
            _contentTypeRepository = ServiceLocator.Current.GetInstance<IContentTypeRepository>();
        }

        /// <summary>
        /// Returning false stops the base class from building its default controls, leaving only
        /// the list from AddItems.
        /// </summary>
        protected override bool ShouldCreateDefaultControls()
        {
            return false;
        }

        public string CheckboxListValue
        {
            get
            {
                var retVal = new List<string>();
                // Reads EditControl, so the child controls must already exist. IDs come out in
                // localized-name order, and an empty string results when nothing is checked.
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
            var contentTypes = _contentTypeRepository.List();
            var values = new List<string>();
            if (!string.IsNullOrEmpty(_value))
            {
                // The split does not trim. "5,12" checks IDs 5 and 12, but in "5, 12" the part "
                // 12" matches no ID.
                values = _value.Split(',').ToList();
            }

            foreach (var contentType in contentTypes.OrderBy(t => t.LocalizedName))
            {
                var item = new ListItem(contentType.LocalizedName, contentType.ID.ToString()) { Selected = values.Contains(contentType.ID.ToString()) };
                EditControl.Items.Add(item);
            }

            Controls.Add(EditControl);
        }
    }
}
