/*
 * Keeps error entries in a LiteDB collection inside errors.db. Every call goes through LiteStore,
 * which opens, uses and closes the file under the same process-wide lock that the project store
 * uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services.Contracts;
using LiteDB;

namespace Aldalix.AutoConnect.Core.Services
{
    /// <summary>
    /// The error log in its own LiteDB file under the database folder.
    /// </summary>
    public class ErrorMessageService : IErrorMessageService
    {
        private const string Messages = "errors";
        private readonly string _fileName;

        public ErrorMessageService(string databasePath)
        {
            // Creates the folder when it is missing, so LiteStore can create the file in it; an
            // existing folder is left as it is.
            Directory.CreateDirectory(databasePath);
            _fileName = Path.Combine(databasePath, "errors.db");
        }

        public List<ErrorMessage> GetErrorMessages()
        {
            return Run(c => c.FindAll().OrderByDescending(m => m.Date).ToList());
        }

        public void SaveErrorMessage(string name, string message, string stackTrace)
        {
            // Date is local time, and CleanUp's cutoff compares against it.
            var error = new ErrorMessage { Id = Guid.NewGuid(), Date = DateTime.Now, Name = name, Message = message, StackTrace = stackTrace };
            Run(c => c.Insert(error));
        }

        public void CleanUp(DateTime date)
        {
            // Deletes every entry strictly older than date; the count that Run returns is not
            // used.
            Run(c => c.DeleteMany(m => m.Date < date));
        }

        private T Run<T>(Func<ILiteCollection<ErrorMessage>, T> action)
        {
            return LiteStore.Run(_fileName, db => action(db.GetCollection<ErrorMessage>(Messages)));
        }
    }
}
