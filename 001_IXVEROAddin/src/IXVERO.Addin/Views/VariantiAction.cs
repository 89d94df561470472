/*
 * Lists the actions available on variants, with Nessuna as the zero default.
 */
namespace IXVERO.Addin.Views
{
    public enum VariantiAction
    {
        Nessuna = 0,
        Nuova = 1,
        Apri = 2,
        Rinomina = 3,
        Elimina = 4
    }
}
