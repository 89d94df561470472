using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;
using IXVERO.Core.DataExchange;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Reporting;

namespace IXVERO.Addin.Revit
{
    public enum NavigaVociRequestType
    {
        Reload = 0,
        Select = 1,
        IsolaCon = 2,
        IsolaSenza = 3,
        RipristinaVista = 4,
        AssignVoce = 5
    }
}
