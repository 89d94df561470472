using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.ExtensibleStorage
{
    /// <summary>
    /// Stessa cosa di <see cref="WbsTreeStorage"/> per l'albero delle categorie, ma su uno Schema di suo: i due alberi si salvano separatamente e quello delle categorie non deve toccare ciò che aveva scritto quello WBS.
    /// </summary>
    public static class CategorieTreeStorage
    {
        /// <summary>
        /// This GUID identifies the categories tree in every saved model. If it changes, trees
        /// already written can no longer be read, and it must stay different from the WBS schema
        /// GUID.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("491e745d-8763-477c-8285-977ede522fa5");
        private const string SchemaName = "RevitMCP_Categorie_Tree";

        public static List<TreeNode> Read(Document doc) => FlatTreeStorage.Read(doc, SchemaGuid);
        public static void Write(Document doc, IReadOnlyList<TreeNode> nodes) => FlatTreeStorage.Write(doc, SchemaGuid, SchemaName, nodes);
    }
}
