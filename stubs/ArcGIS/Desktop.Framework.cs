// Stands in for ArcGIS.Desktop.Framework and its Contracts, Controls, Dialogs and Threading.Tasks
// namespaces (ArcGIS Pro SDK): the application, the ribbon control base classes part 006 derives from,
// ProWindow, the message box and progress dialog, and QueuedTask.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Framework
{
    public enum ApplicationTheme { Default, Dark, HighContrast }

    public interface IPlugInWrapper
    {
        string Caption { get; set; }
    }

    public class State
    {
        public void Activate(string stateID) => throw ProHost.Absent;
        public void Deactivate(string stateID) => throw ProHost.Absent;
        public bool Contains(string stateID) => throw ProHost.Absent;
    }

    public class PaneCollection
    {
        public Task CreateMapPaneAsync(Map map) => throw ProHost.Absent;
    }

    public class DockPaneManager
    {
        public DockPane Find(string id) => throw ProHost.Absent;
    }

    public class FrameworkApplication : Application
    {
        /// <summary>
        /// Each static member of FrameworkApplication throws here; in Pro they give the running
        /// application's state, panes, dock panes, theme, modules and plug-ins, and register
        /// customization filters.
        /// </summary>
        public static State State => throw ProHost.Absent;
        public static PaneCollection Panes => throw ProHost.Absent;
        public static DockPaneManager DockPaneManager => throw ProHost.Absent;
        public static ApplicationTheme ApplicationTheme => throw ProHost.Absent;
        public static Module FindModule(string id) => throw ProHost.Absent;
        public static IPlugInWrapper GetPlugInWrapper(string id, bool create) => throw ProHost.Absent;
        public static void RegisterCustomizationFilter(CustomizationFilter filter) => throw ProHost.Absent;
        public static void UnregisterCustomizationFilter(CustomizationFilter filter) => throw ProHost.Absent;
    }

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The last two flags are ignored here, so CanExecuteChanged always goes through
        /// CommandManager.RequerySuggested and nothing stops a second run; in Pro,
        /// allowOnlyOneAtATime keeps the command from running again while a run is under way.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute, bool useCommandManager, bool allowOnlyOneAtATime) : this(execute, canExecute) { }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute();
        public void Execute(object parameter) => _execute();
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property) =>
            NotifyPropertyChanged(((MemberExpression)property.Body).Member.Name);

        protected bool SetProperty<T>(ref T field, T value, Expression<Func<T>> property)
        {
            if (Equals(field, value)) return false;
            field = value;
            NotifyPropertyChanged(property);
            return true;
        }
    }

    public abstract class Module
    {
        protected virtual bool Initialize() => true;
        protected virtual void Uninitialize() { }
    }

    public abstract class CustomizationFilter
    {
        protected virtual bool OnCanExecuteCommand(string cmdID, string moduleID) => true;
        protected virtual bool OnExecuteCommand(string ID) => true;
    }

    public abstract class PlugIn : PropertyChangedBase
    {
        public bool Enabled { get; set; }
    }

    public abstract class Button : PlugIn
    {
        protected virtual void OnClick() { }
    }

    public abstract class CheckBox : PlugIn
    {
        public bool? IsChecked { get; set; }
        protected virtual void OnClick() { }
    }

    public class ComboBoxItem
    {
        public ComboBoxItem(string text) => Text = text;
        public string Text { get; }
        public override string ToString() => Text;
    }

    public abstract class ComboBox : PlugIn
    {
        public ObservableCollection<object> ItemCollection { get; } = new ObservableCollection<object>();
        public object SelectedItem { get; set; }
        public void Add(ComboBoxItem item) => ItemCollection.Add(item);
        public void Clear() => ItemCollection.Clear();
        protected virtual void OnSelectionChange(ComboBoxItem item) { }
    }

    public abstract class EditBox : PlugIn
    {
        public string Text { get; set; }
        protected virtual void OnEnter() { }
    }

    public abstract class CustomControl : PropertyChangedBase { }

    public abstract class DockPane : PropertyChangedBase
    {
        public bool IsVisible { get; set; }
        /// <summary>
        /// Throws here; in Pro it hides the dock pane.
        /// </summary>
        public void Hide() => throw ProHost.Absent;
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    public class ProWindow : Window { }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        /// <summary>
        /// Each Show overload throws here instead of showing Pro's message box and returning the
        /// button the user chose.
        /// </summary>
        public static MessageBoxResult Show(string messageText) => throw ProHost.Absent;
        public static MessageBoxResult Show(string messageText, string caption) => throw ProHost.Absent;
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button) => throw ProHost.Absent;
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon) => throw ProHost.Absent;
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    // Pro runs this work on its main CIM thread; here it goes to the thread pool.
    public static class QueuedTask
    {
        public static Task Run(Action action) => Task.Run(action);
        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);
        public static Task Run(Func<Task> function) => Task.Run(function);
        public static Task<T> Run<T>(Func<Task<T>> function) => Task.Run(function);
    }

    public class ProgressDialog
    {
        /// <summary>
        /// The constructors, Show and Hide throw here; in Pro they create, display and close a
        /// progress dialog.
        /// </summary>
        public ProgressDialog(string message, bool delayedShow) => throw ProHost.Absent;
        public ProgressDialog(string message, string cancelMessage, bool delayedShow) => throw ProHost.Absent;
        public void Show() => throw ProHost.Absent;
        public void Hide() => throw ProHost.Absent;
    }

    public class CancelableProgressor { }

    public class CancelableProgressorSource
    {
        public CancelableProgressorSource(ProgressDialog progressDialog) => throw ProHost.Absent;
        public CancelableProgressor Progressor => throw ProHost.Absent;
    }
}
