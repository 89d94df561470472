using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.DataExchange;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit
{
    public enum AssegnaVoceRequestType
    {
        ReadWbsTree = 0,
        ReadCategorieTree = 1,
        ReadCommonParams = 2,
        Assign = 3,
        ManageGeneriche = 4,
        Varianti = 5,
        ReadCustomPrices = 6,
        SaveCustomPrice = 7,
        ReadGruppi = 8
    }
}
