namespace ValsaNia.Controls;

/// <summary>
/// Base of the WPF view models: the neutral ValsaNia.Presentation.BaseViewModel (SetField, OnPropertyChanged)
/// under the name the WPF files use. WPF commands re-query through CommandManager.
/// </summary>
public abstract class BaseViewModel : Presentation.BaseViewModel;
