/*
 * Renders a fixed-height button whose face is a stretched image asset with a bold centred caption.
 * It can be configured through properties or chainable methods. Every setter except OnClick calls
 * Reload so that Build runs again with the new width or caption. The click handler needs no
 * rebuild because it reads _onClick only when the button is clicked. Styles keep the button
 * transparent and borderless, with a hand cursor on hover.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Declarative;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;

namespace QuaviRa.Launcher.Components;

public class WouButton : ViewBase
{
    private double _width = 230;
    private Action _onClick;
    private string _caption;

    public string Title
    {
        get => _caption;
        set
        {
            _caption = value;
            Reload();
        }
    }

    public double width
    {
        get => _width;
        set
        {
            _width = value;
            Reload();
        }
    }

    public new Action Click
    {
        get => _onClick;
        set
        {
            _onClick = value;
            Reload();
        }
    }
    
    public WouButton()
    {
        _caption = Title;
    }

    // Method to set the caption and reload the view
    public WouButton Caption(string caption)
    {
        _caption = caption;
        Reload();
        return this;
    }

    // Method to set the click action
    public WouButton OnClick(Action onClick)
    {
        // No Reload here, because the lambda in Build invokes whatever _onClick holds at click
        // time; with null, a click does nothing.
        _onClick = onClick;
        return this;
    }

    // Method to set the size of the button and reload the view
    public WouButton WithWidth(double newWidth)
    {
        _width = newWidth;
        Reload();
        return this;
    }

    public WouButton WithMargin(Thickness margin)
    {
        // This is the margin of the view itself, separate from the fixed 15-unit top margin that
        // Build gives the inner Button.
        Margin = margin;
        Reload();
        return this;
    }
    protected override StyleGroup BuildStyles() => new()
    {
        new Style<Button>().Background(Brushes.Transparent).BorderBrush(Brushes.Transparent).BorderThickness(0),
        
        new Style<Button>(selector => selector.Class(":pointerover")).Background(Brushes.Transparent)
            .Cursor(new Cursor(StandardCursorType.Hand))
        
    };

    /// <summary>
    /// The bitmap is opened from the app's assets on every Build, so each Reload loads it again.
    /// Height stays 70 for any width, and the image is stretched to fill both.
    /// </summary>
    protected override object Build() => new Button().HorizontalAlignment(HorizontalAlignment.Center).Width(_width)
        .Height(70).Margin(0, 15, 0, 0)
        .Background(Brushes.Transparent).Content(new Grid().Children(
            new Image()
                .Source(new Bitmap(AssetLoader.Open(new Uri("avares://QuaviRa/Assets/button.png"))))
                .Stretch(Stretch.Fill), new TextBlock().VerticalAlignment(VerticalAlignment.Center)
                .HorizontalAlignment(HorizontalAlignment.Center).FontWeight(FontWeight.Bold).Text(_caption))).OnClick(
            _ => { _onClick?.Invoke(); });
}
