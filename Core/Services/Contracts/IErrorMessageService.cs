/*
 * Error log store: read all entries, add one, and delete entries older than a date.
 */
using System;
using System.Collections.Generic;
using Aldalix.AutoConnect.Core.Entities;

namespace Aldalix.AutoConnect.Core.Services.Contracts
{
    public interface IErrorMessageService
    {
        List<ErrorMessage> GetErrorMessages();
        void SaveErrorMessage(string name, string message, string stackTrace);
        void CleanUp(DateTime date);
    }
}
