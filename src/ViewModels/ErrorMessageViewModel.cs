/*
 * Carries a list of ErrorMessage entities to a view.
 */
using System.Collections.Generic;
using Aldalix.AutoConnect.Core.Entities;

namespace Aldalix.AutoConnect.Episerver11.ViewModels
{
    public class ErrorMessageViewModel
    {
        public List<ErrorMessage> ErrorMessages { get; set; }
    }
}
