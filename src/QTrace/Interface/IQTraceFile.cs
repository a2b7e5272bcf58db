/*
 * Contract for one named trace output: its enabled flag and file path, message writing and
 * indentation control.
 */
namespace LorleFen.Shared.Common
{
    public interface IQTraceFile
    {
        bool Enabled { get; set; }
        string Name { get; }
        string FileName { get; set; }
        void AddMessage(string msg);
        void AddMessage(string msg, bool includeThreadInfo);
        void Indent();
        void Unindent();
        void ResetIndent();
    }
}
