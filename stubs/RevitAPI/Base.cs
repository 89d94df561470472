// Stand-in di Revit (stubs/): attributi, eccezioni e applicazione. Modello in memoria, non l'API reale.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    /// <summary>Modalita' di transazione di un comando esterno.</summary>
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    /// <summary>Attributo <c>[Transaction(...)]</c> dei comandi esterni.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Base delle eccezioni di Revit. Lo stand-in la usa anche dove Revit lancia
    /// InvalidOperationException/ModificationOutsideTransactionException (che ne derivano).</summary>
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
        public ApplicationException(string message, System.Exception inner) : base(message, inner) { }
    }

    /// <summary>Argomento non valido (tab gia' esistente, elemento non modificabile, tipo di campo errato...).</summary>
    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
        public ArgumentException(string message, System.Exception inner) : base(message, inner) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>Applicazione Revit: documenti aperti e file dei parametri condivisi.</summary>
    public class Application
    {
        private readonly List<Document> _documents = new();
        private readonly Dictionary<string, DefinitionFile> _sharedFiles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tutti i documenti aperti (anche collegati e famiglie): quelli creati con questa applicazione.</summary>
        public DocumentSet Documents => new(_documents);

        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Null se il percorso non e' impostato o il file non esiste su disco. Gruppi e definizioni
        /// restano in memoria, uno per percorso (il file non viene scritto).</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            var path = SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            path = Path.GetFullPath(path);
            return _sharedFiles.TryGetValue(path, out var file) ? file : _sharedFiles[path] = new DefinitionFile(path);
        }

        internal void Register(Document document) => _documents.Add(document);
    }
}
