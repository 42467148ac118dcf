using Avalonia.Controls;

namespace Garneno.App.Views;

/// <summary>Two-pane window body: the navigation panel on the left, the page it selects on the
/// right, split by a draggable divider.</summary>
public class GarnenoNavHost : Grid
{
    private Control? _navContent;
    private Control? _pageContent;

    public GarnenoNavHost()
    {
        ColumnDefinitions = new ColumnDefinitions("260,Auto,*");
        var splitter = new GridSplitter { Width = 4 };
        SetColumn(splitter, 1);
        Children.Add(splitter);
    }

    public Control? NavContent
    {
        get => _navContent;
        set => _navContent = Place(_navContent, value, 0);
    }

    public Control? PageContent
    {
        get => _pageContent;
        set => _pageContent = Place(_pageContent, value, 2);
    }

    private Control? Place(Control? old, Control? value, int column)
    {
        if (old is not null)
        {
            Children.Remove(old);
        }

        if (value is not null)
        {
            SetColumn(value, column);
            Children.Add(value);
        }

        return value;
    }
}
