using System;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>
    /// A start-up failure whose message is written for the user: it finishes the sentence
    /// "Could not start receiving - ...".
    /// </summary>
    internal sealed class UploadServerException : Exception
    {
        public UploadServerException(string message) : base(message) { }
    }
}
