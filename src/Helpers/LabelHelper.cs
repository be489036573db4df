/*
 * Maps a status string to a label style class for display; matching is exact and case-sensitive,
 * and any other value, null included, gets "info".
 */
namespace Aldalix.AutoConnect.Episerver11.Helpers
{
    public static class LabelHelper
    {
        public static string GetLabelClass(string status)
        {
            if (status == "closed")
                return "success";
            if (status == "open" || status == "closedwitherrors")
                return "warning";
            if (status == "missing")
                return "important";
            if (status == "cancelled")
                return "danger";
            else
                return "info";
        }
    }
}
