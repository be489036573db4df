// Stand-in for EPiServer CMS 11: plug-in attributes and settings, scheduled jobs and admin property controls. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls;
using EPiServer.DataAbstraction;

namespace EPiServer.PlugIn
{
    [Flags]
    public enum PlugInArea
    {
        None = 0,
        EditPanel = 1,
        AdminMenu = 2,
        AdminConfigMenu = 4,
        ActionWindow = 8,
        ReportMenu = 16
    }

    public abstract class PlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string LanguagePath { get; set; }
        public int SortIndex { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : PlugInAttribute
    {
        public PlugInArea Area { get; set; }
        public string Url { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : PlugInAttribute
    {
        public bool DefaultEnabled { get; set; }
        public string InitialTime { get; set; }
        public ScheduledIntervalType IntervalType { get; set; }
        public int IntervalLength { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PlugInPropertyAttribute : Attribute
    {
        public Type AdminControl { get; set; }
        public string AdminControlValue { get; set; } = "Text";
        public string LanguagePath { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    // In-memory store of plug-in settings: the [PlugInProperty] values per plug-in type, kept as invariant
    // strings and converted back on AutoPopulate.
    public static class PlugInSettings
    {
        private static readonly Dictionary<Type, Dictionary<string, string>> Store = new Dictionary<Type, Dictionary<string, string>>();

        public static event EventHandler SettingsChanged;

        public static bool AutoPopulate(object plugin)
        {
            Dictionary<string, string> values;
            lock (Store)
            {
                if (!Store.TryGetValue(plugin.GetType(), out values))
                {
                    return false;
                }
            }
            foreach (var property in Properties(plugin))
            {
                if (values.TryGetValue(property.Name, out var text) && !(string.IsNullOrEmpty(text) && property.PropertyType.IsValueType))
                {
                    property.SetValue(plugin, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text ?? string.Empty));
                }
            }
            return true;
        }

        public static void Save(object plugin)
        {
            lock (Store)
            {
                Store[plugin.GetType()] = Properties(plugin).ToDictionary(
                    p => p.Name, p => TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(plugin)));
            }
            SettingsChanged?.Invoke(null, EventArgs.Empty);
        }

        private static IEnumerable<PropertyInfo> Properties(object plugin) =>
            plugin.GetType().GetProperties().Where(p => p.CanWrite && p.GetCustomAttribute<PlugInPropertyAttribute>() != null);
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public event EventHandler<string> StatusChanged;

        public abstract string Execute();

        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(this, statusMessage);
    }
}

namespace EPiServer.Web.PropertyControls
{
    // Admin edit control: unless ShouldCreateDefaultControls() is false, CreateChildControls adds a default EditControl.
    public abstract class PropertyControlBase<TEditControl> : CompositeControl where TEditControl : WebControl, new()
    {
        public TEditControl EditControl { get; set; }

        protected virtual bool ShouldCreateDefaultControls()
        {
            return true;
        }

        protected virtual void ApplyControlAttributes(WebControl control)
        {
            if (!string.IsNullOrEmpty(CssClass))
            {
                control.CssClass = CssClass;
            }
        }

        protected override void CreateChildControls()
        {
            if (ShouldCreateDefaultControls())
            {
                EditControl = new TEditControl();
                ApplyControlAttributes(EditControl);
                Controls.Add(EditControl);
            }
        }
    }

    public abstract class PropertySelectControlBase : PropertyControlBase<DropDownList>
    {
    }

    public abstract class PropertySelectMultipleControlBase : PropertyControlBase<CheckBoxList>
    {
    }
}
