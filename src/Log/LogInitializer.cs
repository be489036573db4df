/*
 * Holds the logger type set at startup and builds one logger per caller by reflection through its
 * Type constructor, so GetLogger fails until SetupLogging has run.
 */
using System;
using Aldalix.AutoConnect.Core.Log;

namespace Aldalix.AutoConnect.Episerver11.Log
{
    public static class LogInitializer
    {
        private static Type loggerType;

        public static void SetupLogging(Type type)
        {
            loggerType = type;
        }

        public static ILogFacade GetLogger(Type type)
        {
            return (ILogFacade) Activator.CreateInstance(loggerType, new object[] {type});
        }
    }
}
