/*
 * Log sink: one entry with a level, a text and an optional exception.
 */
using System;
using Aldalix.AutoConnect.Core.Log.Enum;

namespace Aldalix.AutoConnect.Core.Log
{
    public interface ILogFacade
    {
        void AddLogentry(LogLevel level, string value, Exception ex = null);
    }
}
