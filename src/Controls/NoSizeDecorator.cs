/*
 * Measures its child against the full available space but reports a zero desired size, so the
 * parent's layout does not grow to fit the child.
 */
using DrabeRia.Libs;
using DrabeRia.Models;
using seltevan.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace seltevan.Controls
{
    public class NoSizeDecorator : Decorator
    {
        protected override Size MeasureOverride(Size constraint)
        {
            Child.Measure(constraint);
            return new Size();
        }
    }
    

}
