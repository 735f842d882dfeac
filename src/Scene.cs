/*
 * A named scene for data-contract serialization; setting Name to a different value raises
 * PropertyChanged, while setting the same value does nothing.
 */
using System.Runtime.Serialization;

namespace CalvaVo
{
    [DataContract]
    public class Scene : ViewModelBase
    {
        private string _name;
        [DataMember]
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public Scene(string name)
        {
            _name = name;
        }
    }
}
