/*
 * Backs a settings card that lists the scenes from IScenesService and lets the user add,
 * duplicate, remove and edit them. Add, duplicate and remove update the service first and then the
 * Scenes collection, while LoadScenes rebuilds the collection from the service. Adding and
 * duplicating are capped by the MaxNofScenesEntitlement value. At the cap, a message box offers to
 * open an upgrade page instead. Editing is not done here: EditSceneRequested hands the scene to a
 * subscriber, and SceneDuplicated announces a new copy.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Infrastructure;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Scenes.Controls.Settings;

internal class ScenesSettingsCardViewModel : INotifyPropertyChanged
{
    private readonly IScenesService _scenesService;
    private readonly IEntitlementService _entitlementService;
    private readonly IExternalUrlService _externalUrlService;

    public ObservableCollection<Scene> Scenes { get; } = new();

    /// <summary>
    /// Raised when a scene edit is requested.
    /// </summary>
    public event EventHandler<Scene>? EditSceneRequested;

    /// <summary>
    /// Raised when a scene has been duplicated.
    /// </summary>
    public event EventHandler<Scene>? SceneDuplicated;

    public ICommand AddSceneCommand { get; }
    public ICommand DuplicateSceneCommand { get; }
    public ICommand RemoveSceneCommand { get; }
    public ICommand EditSceneCommand { get; }

    public ScenesSettingsCardViewModel(
        IScenesService scenesService,
        IEntitlementService entitlementService,
        IExternalUrlService externalUrlService)
    {
        _scenesService = scenesService;
        _entitlementService = entitlementService;
        _externalUrlService = externalUrlService;

        AddSceneCommand = new RelayCommand(_ => ExecuteAddScene(), null);
        // The command parameter is cast with as, so anything that is not a Scene becomes null, and
        // the handlers treat null as a no-op.
        DuplicateSceneCommand = new RelayCommand(param => DuplicateScene(param as Scene), null);
        RemoveSceneCommand = new RelayCommand(param => RemoveScene(param as Scene), null);
        EditSceneCommand = new RelayCommand(param => EditScene(param as Scene), null);

        // Fills the list once here; LoadScenes is public and can be called again to resync with
        // the service.
        LoadScenes();
    }

    public void LoadScenes()
    {
        // Clearing first makes a reload replace the contents rather than append to them.
        Scenes.Clear();

        foreach (var scene in _scenesService.GetScenes())
        {
            Scenes.Add(scene);
        }
    }

    private void ExecuteAddScene()
    {
        // Without the entitlement the limit is 0, so any scene count, even zero, reaches it and
        // adding is refused. Example: a limit of 3 with 3 stored scenes shows the dialog, while 2
        // stored scenes let a new one be created.
        var maxNofScenes = _entitlementService.HasEntitlement<MaxNofScenesEntitlement>() ? _entitlementService.GetEntitlement<MaxNofScenesEntitlement>().Value : 0;
        // The count comes from the service, not from Scenes, so it reflects the stored list.
        if (_scenesService.GetScenes().Length >= maxNofScenes)
        {
            var result = MessageBox.Show(
                $"You have reached the maximum number of scenes ({maxNofScenes}) allowed with your current license.\n\n" +
                "Would you like to upgrade your license to create unlimited scenes?",
                "Scene Limit Reached",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information
            );

            if (result == MessageBoxResult.Yes)
            {
                _externalUrlService.OpenUrl("https://sound-vendor.example/pricing", "scenes_limit_upgrade");
            }

            // Returns whichever button was chosen; no scene is created in either case.
            return;
        }

        // The "N" format gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        var newScene = new Scene(id, "New Scene", []);
        _scenesService.AddScene(newScene);
        Scenes.Add(newScene);
        // The new scene goes straight to the edit handler instead of raising SceneDuplicated.
        EditSceneRequested?.Invoke(this, newScene);
    }

    private void RemoveScene(Scene? scene)
    {
        if (scene is null) return;

        // Removed by id from the service but by reference from the collection.
        _scenesService.RemoveScene(scene.Id);
        Scenes.Remove(scene);
    }

    private void DuplicateScene(Scene? scene)
    {
        if (scene is null) return;

        // Same limit check as ExecuteAddScene, with a limit of 0 when the entitlement is absent.
        var maxNofScenes = _entitlementService.HasEntitlement<MaxNofScenesEntitlement>() ? _entitlementService.GetEntitlement<MaxNofScenesEntitlement>().Value : 0;
        if (_scenesService.GetScenes().Length >= maxNofScenes)
        {
            var result = MessageBox.Show(
                $"You have reached the maximum number of scenes ({maxNofScenes}) allowed with your current license.\n\n" +
                "Would you like to upgrade your license to create unlimited scenes?",
                "Scene Limit Reached",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information
            );

            if (result == MessageBoxResult.Yes)
            {
                _externalUrlService.OpenUrl("https://sound-vendor.example/pricing", "scenes_limit_upgrade");
            }

            return;
        }

        // Each action becomes a new SceneActionSettings with a fresh id, the same type and order,
        // and its parameter entries copied key by key into the clone's own Parameters. Changing a
        // copy's parameter set therefore leaves the original's untouched.
        var duplicatedActions = scene.Actions.Select(a =>
        {
            var clone = new SceneActionSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = a.Type,
                Order = a.Order
            };
            foreach (var param in a.Parameters)
                clone.Parameters[param.Key] = param.Value;
            return clone;
        }).ToArray();

        var duplicated = new Scene(
            Guid.NewGuid().ToString("N"),
            "Duplicate of " + scene.Name,
            duplicatedActions);

        _scenesService.AddScene(duplicated);
        // Places the copy right after its original; if the original is not in Scenes, IndexOf
        // gives -1 and the copy goes to index 0.
        var index = Scenes.IndexOf(scene) + 1;
        Scenes.Insert(index, duplicated);

        // Unlike adding, duplicating does not raise EditSceneRequested.
        SceneDuplicated?.Invoke(this, duplicated);
    }

    private void EditScene(Scene? scene)
    {
        if (scene is null) return;
        EditSceneRequested?.Invoke(this, scene);
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no notification and return false, so callers can skip follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
