/*
 * Represents a scene entity as an observable list of components that starts with a Transform, with
 * change notifications for bound views. While the entity is inactive, its id is parked and
 * replaced by an invalid id, and activation restores it. AddComponent and RemoveComponent set
 * IsActive to false and back to true around each list change, so the id is the same before and
 * after. After JSON deserialization, each component's Owner is pointed back at this entity.
 */
using Newtonsoft.Json;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace CalvaVo.Components
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SceneEntity : ViewModelBase
    {
        /// <summary>
        /// The Transform is added before EntityId is assigned, so at that moment EntityId still
        /// holds ID.INVALID_ID from its field initializer.
        /// </summary>
        public SceneEntity(Scene parent = null)
        {
            ParentScene = parent;
            if (GetComponent<Transform>() == null)
            {
                Components.Add(new Transform(this));
            }

            EntityId = Guid.NewGuid();
            
            OnPropertyChanged(nameof(Components));
        }
        
        [JsonProperty]
        public Guid EntityId { get => _entityId; set { if (_entityId != value) { _entityId = value; OnPropertyChanged(nameof(EntityId)); } } }

        [JsonProperty]
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    // Deactivating also invalidates the id; the next activation gives it back.
                    if(!_isActive && ID.IsValid(EntityId))
                    {
                        // Example: deactivating with id G stores G here and sets EntityId invalid,
                        // and reactivating copies G back.
                        _inactiveId = EntityId;
                        EntityId = ID.INVALID_ID;
                    }
                    else if (_isActive && !ID.IsValid(EntityId))
                        EntityId = _inactiveId;
                    
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        [JsonProperty]
        public bool IsEnabled { get => _isEnabled; set { if (_isEnabled != value) { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } } }

        [JsonProperty]
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } } }

        [JsonProperty("Components")]
        public ObservableCollection<Component> Components { get; private set; } = [];

        [JsonProperty]
        public Scene? ParentScene { get; private set; }

        /// <summary>
        /// IsAssignableFrom also matches subclasses of the given type, and the first match in list
        /// order wins; the result is null when nothing matches.
        /// </summary>
        public Component? GetComponent(Type type)
        {
            return Components.FirstOrDefault(c => type.IsAssignableFrom(c.GetType()));
        }

        public IEnumerable<Component> GetComponents(Type type)
        {
            return Components.Where(c => type.IsAssignableFrom(c.GetType()));
        }

        public T? GetComponent<T>() where T : class
        {
            return Components.FirstOrDefault(c => c is T) as T;
        }

        public IEnumerable<T> GetComponents<T>() where T : class
        {
            return Components.OfType<T>();
        }

        public bool AddComponent(Component component)
        {
            // Duplicates are judged by exact runtime type, so a subclass of a type already in the
            // list is still accepted; the method returns false when the type is already present.
            if (Components != null && !Components.Any(x => x.GetType() == component.GetType()))
            {

                // Clearing IsActive and setting it back keeps the entity's id.
                IsActive = false;
                Components.Add(component);
                component.Activate();
                IsActive = true;

                return true;
            }


            return false;
        }

        public void RemoveComponent(Component component)
        {
            // The `is` check also blocks subclasses of Transform.
            if (component is Transform)
            {
                return; // Prevent removal of the Transform component
            }

            // A component that isn't in the list is ignored and Deactivate is not called on it.
            if (Components.Contains(component))
            {
                IsActive = false;
                component.Deactivate();
                Components.Remove(component);
                IsActive = true;
            }
        }

        /// <summary>
        /// Sets each component's Owner to this entity, then raises Components so bindings refresh.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (Components != null)
            {
                foreach (var c in Components)
                {
                    c.Owner = this;
                }

                OnPropertyChanged(nameof(Components));
            }
        }

        /// <summary>
        /// Calls Activate on each component in list order and, unlike AddComponent, leaves IsActive
        /// and EntityId alone.
        /// </summary>
        public void ActivateComponents()
        {
            foreach (var c in Components)
            {
                c.Activate();
            }
        }

        private Guid _entityId = ID.INVALID_ID;
        /// <summary>
        /// Holds the parked id only while the entity is inactive.
        /// </summary>
        private Guid _inactiveId = ID.INVALID_ID;
        private bool _isActive;
        private bool _isEnabled = true;
        private string _name;
    }
}
