using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Un parametro condiviso di IXVERO: nome, GUID fisso (testo), specifica del dato e descrizione
/// (il suggerimento che Revit mostra sul parametro).
/// </summary>
public sealed record SharedParamDef(string Name, string Guid, ForgeTypeId Spec, string Description);
