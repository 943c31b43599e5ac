/*
 * Abstract base for models mapped to JSON "id" and "is_active" fields, compared by Id and raising
 * property-change notifications.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Olfactometer.Data
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public abstract string WebAPISuffix { get; }
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Only Id is compared, so any two ModelBase instances sharing an Id are equal, even across
        /// subclasses; GetHashCode uses Id to match.
        /// </summary>
        public override bool Equals(object obj)
        {
            ModelBase other = obj as ModelBase;
            return other != null && other.Id == Id;
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Skips raising when no handler is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // INotifyPropertyChanged Members
    }
}
