using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BelviNex.Core.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Nav entry.
/// </summary>
public sealed record NavItem(
    string Key,
    string Title,
    string Glyph,
    System.Type? ViewModelType,
    Permission? Required = null,
    bool InSimplified = false);
