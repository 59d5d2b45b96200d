/*
 * Avalonia Slider that, once the base class finishes handling a thumb drag, calls OnDragCompleted,
 * which only writes a console line.
 */
using System;
using Avalonia.Input;
using Avalonia.Controls;

namespace JalnoVan.Linux.Models;

public class MySlider: Slider
{
    bool isDragging = false;
    public MySlider() : base()
    {
        
    }

    protected override void OnThumbDragCompleted(VectorEventArgs e)
    {
        base.OnThumbDragCompleted(e);
        //This allows you to know the user finished dragging
        OnDragCompleted();
    }

    public void OnDragCompleted()
    {
        Console.WriteLine("drag ended");
    }
}
