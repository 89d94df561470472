using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views
{
    /// <summary>
    /// Riga qualunque (gruppo o voce) del pannello di avanzamento SAL: espone
    /// la <see cref="VoceEP"/> di riferimento.
    /// </summary>
    public interface ISalRow
    {
        /// <summary>
        /// Group rows and voce rows both implement this, so the panel can reach the VoceEP of any
        /// row without knowing its kind.
        /// </summary>
        VoceEP Voce { get; }
    }
}
