using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public static class NORRALINResources
    {
        /// <summary>
        /// Adds the shared resources the views look up ("BoolToVis": a
        /// BooleanToVisibilityConverter) to resources, keeping any already there, so it may be
        /// called for every control before its InitializeComponent.
        /// </summary>
        public static void InitialiseResources(ResourceDictionary resources)
        {
            if (resources != null && !resources.Contains("BoolToVis"))
                resources.Add("BoolToVis", new BooleanToVisibilityConverter());
        }
    }
}
