/*
 * Progress reports of ClientUpdater and the result and error types of a run.
 */
using System;

namespace VelnoLin.Update
{
    internal enum UpdateStage
    {
        FetchingManifest,
        Verifying,
        Downloading,
        Completed
    }

    internal sealed class UpdateProgress
    {
        public UpdateStage Stage { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }

        /// <summary>Done / Total kept within 0..1, and 0 while Total is 0.</summary>
        public double Fraction
        {
            get { return Total <= 0 ? 0 : Math.Max(0, Math.Min(1, (double)Done / Total)); }
        }
    }

    internal sealed class UpdateResult
    {
        public string Version { get; set; }
        public int FilesUpdated { get; set; }
    }

    /// <summary>A failed update; MainForm shows the message to the user as it is.</summary>
    internal sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }
}
