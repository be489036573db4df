// Stand-in for EPiServer CMS 11: plug-in attributes and settings, scheduled jobs and admin property controls. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls;
using EPiServer.DataAbstraction;

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        None,
        AdminMenu
    }

    public abstract class PlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string LanguagePath { get; set; }
        public int SortIndex { get; set; }
    }

    public class GuiPlugInAttribute : PlugInAttribute
    {
        public PlugInArea Area { get; set; }
        public string Url { get; set; }
    }

    public class ScheduledPlugInAttribute : PlugInAttribute
    {
        public bool DefaultEnabled { get; set; }
        public string InitialTime { get; set; }
        public ScheduledIntervalType IntervalType { get; set; }
        public int IntervalLength { get; set; }
    }

    public class PlugInPropertyAttribute : Attribute
    {
        public Type AdminControl { get; set; }
        public string AdminControlValue { get; set; } = "Text";
        public string LanguagePath { get; set; }
    }

    // In-memory store of plug-in settings: the [PlugInProperty] values per plug-in type.
    public static class PlugInSettings
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<PropertyInfo, object>> Store = new ConcurrentDictionary<Type, Dictionary<PropertyInfo, object>>();

        public static event EventHandler SettingsChanged;

        public static bool AutoPopulate(object plugin)
        {
            if (!Store.TryGetValue(plugin.GetType(), out var values))
            {
                return false;
            }
            foreach (var value in values)
            {
                value.Key.SetValue(plugin, value.Value);
            }
            return true;
        }

        public static void Save(object plugin)
        {
            Store[plugin.GetType()] = plugin.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<PlugInPropertyAttribute>() != null).ToDictionary(p => p, p => p.GetValue(plugin));
            SettingsChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace EPiServer.Scheduler
{
    /// <summary>
    /// EPiServer's ScheduledJobBase also has stop support and status events; this stub has only
    /// Execute, so a job here can't be stopped or report progress.
    /// </summary>
    public abstract class ScheduledJobBase
    {
        public abstract string Execute();
    }
}

namespace EPiServer.Web.PropertyControls
{
    // Admin edit control; the add-on's controls create their EditControl in CreateChildControls.
    public abstract class PropertyControlBase<TEditControl> : CompositeControl
    {
        public TEditControl EditControl { get; set; }

        protected virtual bool ShouldCreateDefaultControls() => true;

        protected virtual void ApplyControlAttributes(WebControl control)
        {
        }
    }

    public abstract class PropertySelectControlBase : PropertyControlBase<DropDownList>
    {
    }

    public abstract class PropertySelectMultipleControlBase : PropertyControlBase<CheckBoxList>
    {
    }
}
