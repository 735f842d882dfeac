/*
 * Abstract base for parts attached to a scene entity: only Owner is serialized, because the class
 * opts in member by member. Activate and Deactivate flip IsEnabled, which raises a change
 * notification, and Update is an empty hook for subclasses.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Subjects;

namespace CalvaVo.Components
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class Component : ViewModelBase
    {
        [JsonProperty]
        public SceneEntity Owner { get; set; }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public Component(SceneEntity owner)
        {
            Owner = owner;
        }

        public virtual void Activate()
        {
            IsEnabled = true;
        }

        public virtual void Deactivate()
        {
            IsEnabled = false;
        }

        public virtual void Update()
        {
        }
    }
}
