/*
 * Data types describing a stored document: its identifier, owning environment, remote and local
 * paths, and whether it is local.
 */
using CYVIVEX.Kernel;

namespace CYVIVEX.Document
{
    public enum DocumentTypes
    {
        DATA
    }

    public class DocumentClass
    {
        public string UID { get; set; }
        public EnvironmentClass Environment { get; set; }
        public string FullPath { get; set; }
        public string LocalFullPath { get; set; }
        public bool IsLocalDoc { get; set; }
    }
}
