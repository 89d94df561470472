using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit
{
    public static class ModelElements
    {
        /// <summary>
        /// Tutti gli elementi di istanza del documento piu' le informazioni di
        /// progetto (ProjectInfo). Se il FilteredElementCollector non le
        /// restituisce, vengono aggiunte una sola volta in fondo.
        /// </summary>
        public static IEnumerable<Element> WithProjectInfo(Document doc)
        {
            var info = doc.ProjectInformation;
            ElementId infoId = info?.Id;
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                // Clearing infoId records that the collector already returned the project info, so
                // it is not appended a second time.
                if (infoId != null && e.Id == infoId) infoId = null;
                yield return e;
            }
            if (infoId != null) yield return info;
        }
    }
}
