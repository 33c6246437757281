/*
 * Base for view models that notify bindings of property changes: a setter helper takes the
 * changing property's name from its caller, and an empty name refreshes every binding at once.
 * ActivityRow holds one table row as init-only strings that all default to empty.
 */
using System;
using ShutterVaultHub.Localization;
using Loc = ShutterVaultHub.Localization.Loc;
using System.Windows;
using ShutterVaultHub.Models;
using ShutterVaultHub.Commands;
using System.Net.Http;

namespace ShutterVaultHub.ViewModels
{
    public abstract class BaseViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Compares with the type's default equality comparer; an equal value is not stored, raises
        /// nothing and returns false, so callers can react only to a real change.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>Every binding reads again, as after a change of language.</summary>
        public void RaiseAllChanged() => OnPropertyChanged(string.Empty);
    }

    /// <summary>One line of the activity table.</summary>
    public sealed class ActivityRow
    {
        public string When { get; init; } = "";
        public string Phone { get; init; } = "";
        public string Profile { get; init; } = "";
        public string Copied { get; init; } = "";
        public string Left { get; init; } = "";
        public string Status { get; init; } = "";
        public string StatusKind { get; init; } = "";
        public string Detail { get; init; } = "";
    }
}
