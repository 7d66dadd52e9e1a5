/*
 * A generic view contract around a model of type T that exposes WPF window members such as
 * WindowState, DataContext and a nullable-bool ShowDialog, along with modal and closed flags.
 */
using System.Windows;

namespace Brimeto.AuthAPI.View
{
    public interface ICMLView<T>
    {

        T Model { get; set; }

        void Show();

        bool? ShowDialog();

        bool Focus();

        WindowState WindowState { get; set; }

        object DataContext { get; set; }

        bool ContinueExecution { get; set; }
        bool IsModal { get; }
        void ExecuteOnClick();
        bool IsClosed { get; set; }
    }


}
