using Caliburn.Micro;

namespace BRIVABEX.ClientPC.Models
{
    /// <summary>
    /// A bindable collection that ignores an item it already holds.
    /// </summary>
    public class UniqueBindableCollection<T> : BindableCollection<T>
    {
        protected override void InsertItemBase(int index, T item)
        {
            if (!Contains(item)) base.InsertItemBase(index, item);
        }
    }
}
