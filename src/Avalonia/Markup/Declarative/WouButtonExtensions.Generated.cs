using System;
using System.Runtime.CompilerServices;
using Avalonia.Data;
using Avalonia.Data.Converters;
using QuaviRa.Launcher.Components;

namespace Avalonia.Markup.Declarative
{
        public static class WouButtonExtensions
        {
                public static WouButton Title(this WouButton control, string value, BindingMode? bindingMode = default, IValueConverter converter = default, object bindingSource = default, [CallerArgumentExpression("value")] string ps = default)
                        => control._setCommonEx(ps, ()=>control.Title = value, bindingMode, converter, bindingSource);

                public static WouButton Title(this WouButton control, IBinding binding)
                        => control._setCommonBindingEx<WouButton, string>((a)=> control.Title = a, binding);

                public static WouButton Title(this WouButton control, Func<string> func, Action<string>? onChanged = null, [CallerArgumentExpression(nameof(func))] string expression = default)
                        => control._set((v)=>control.Title = v, func, onChanged, expression);
                public static WouButton width(this WouButton control, double value, BindingMode? bindingMode = default, IValueConverter converter = default, object bindingSource = default, [CallerArgumentExpression("value")] string ps = default)
                        => control._setCommonEx(ps, ()=>control.width = value, bindingMode, converter, bindingSource);

                public static WouButton width(this WouButton control, IBinding binding)
                        => control._setCommonBindingEx<WouButton, double>((a)=> control.width = a, binding);

                public static WouButton width(this WouButton control, Func<double> func, Action<double>? onChanged = null, [CallerArgumentExpression(nameof(func))] string expression = default)
                        => control._set((v)=>control.width = v, func, onChanged, expression);
                public static WouButton Click(this WouButton control, Action value, BindingMode? bindingMode = default, IValueConverter converter = default, object bindingSource = default, [CallerArgumentExpression("value")] string ps = default)
                        => control._setCommonEx(ps, ()=>control.Click = value, bindingMode, converter, bindingSource);

                public static WouButton Click(this WouButton control, IBinding binding)
                        => control._setCommonBindingEx<WouButton, Action>((a)=> control.Click = a, binding);

                public static WouButton Click(this WouButton control, Func<Action> func, Action<Action>? onChanged = null, [CallerArgumentExpression(nameof(func))] string expression = default)
                        => control._set((v)=>control.Click = v, func, onChanged, expression);
        }
}
