/*
 * A logged failure: when it happened, under what name, its message and stack trace.
 */
using System;

namespace Aldalix.AutoConnect.Core.Entities
{
    public class ErrorMessage
    {
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
