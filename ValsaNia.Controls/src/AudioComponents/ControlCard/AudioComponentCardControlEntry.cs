/*
 * Holds one audio component's card control: its key, component type, factories for a view model
 * and a user control, and a weight. The constructor stores all of these as public fields, and
 * AvailableInStandby is the only value set separately.
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents;
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard
{
    public class AudioComponentCardControlEntry
    {
        public IAudioComponent Component;
        public string ControlKey;
        public AudioComponentType ComponentType;
        public Func<IControlCardControlViewModel> ViewModelFactory;
        public Func<UserControl> ControlFactory;
        public int Weight;

        /// <summary>
        /// Not a constructor parameter, so it stays false unless an object initializer sets it when
        /// the entry is created.
        /// </summary>
        public bool AvailableInStandby { get; init; }

        public AudioComponentCardControlEntry(IAudioComponent component, string controlKey, AudioComponentType componentType,
            Func<IControlCardControlViewModel> viewModelFactory, Func<UserControl> controlFactory, int weight)
        {
            Component = component;
            ControlKey = controlKey;
            ComponentType = componentType;
            ViewModelFactory = viewModelFactory;
            ControlFactory = controlFactory;
            Weight = weight;
        }
    }
}
