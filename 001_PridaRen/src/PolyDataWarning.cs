using System;

namespace PridaRen
{
    /// <summary>
    /// Arguments of PolyData.Warning: the error message, a title for the user and the SQL text
    /// that failed.
    /// </summary>
    public class PolyDataWarning(string message, string title, string sql) : EventArgs
    {
        public string Message { get; } = message;
        public string Title { get; } = title;
        public string Sql { get; } = sql;
    }
}
