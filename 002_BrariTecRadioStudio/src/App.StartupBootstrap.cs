using System.Windows;

namespace BrariTecRadioStudio
{
    /// <summary>
    /// Sastavlja kontroler aplikacije.
    /// </summary>
    public sealed class AppBootstrapper
    {
        /// <summary>
        /// Returns a new controller on every call and holds no state.
        /// </summary>
        public ApplicationController Build() => new ApplicationController();
    }

    /// <summary>
    /// Kontroler aplikacije.
    /// </summary>
    public sealed class ApplicationController
    {
        public void Initialize()
        {
        }
    }
}
