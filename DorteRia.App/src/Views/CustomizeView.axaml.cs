using Avalonia.Controls;
using DorteRia.App.ViewModels;

namespace DorteRia.App.Views;

public partial class CustomizeView : UserControl
{
    public CustomizeView()
    {
        InitializeComponent();
        // The file and folder pickers hang off the window this view sits in.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CustomizeViewModel model)
            {
                model.TopLevelProvider = () => TopLevel.GetTopLevel(this);
            }
        };
    }
}
