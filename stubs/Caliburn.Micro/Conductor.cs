// Stand-in for Caliburn.Micro 3: conductors, screens that activate other screens, written from the
// callers (Conductor<Screen> with ActivateItem / ActiveItem, and Conductor<IScreen>.Collection.
// OneActive with Items). Conductor<T> holds one item and closes the previous one when it switches;
// OneActive keeps its items, deactivating (not closing) the one it leaves. An item is activated
// only while its conductor is active, and follows the conductor's activation. Conductor<T> passes
// its deactivation on to its item; OneActive does not (its subclasses override OnDeactivate).

namespace Caliburn.Micro
{
    public abstract class ConductorBaseWithActiveItem<T> : Screen where T : class
    {
        private T _activeItem;

        public T ActiveItem
        {
            get => _activeItem;
            set => ActivateItem(value);
        }

        public abstract void ActivateItem(T item);

        protected virtual T EnsureItem(T newItem) => newItem;

        protected void ChangeActiveItem(T newItem, bool closePrevious)
        {
            (_activeItem as IScreen)?.Deactivate(closePrevious);
            newItem = EnsureItem(newItem);
            if (IsActive) (newItem as IScreen)?.Activate();

            _activeItem = newItem;
            NotifyOfPropertyChange(nameof(ActiveItem));
        }

        protected override void OnActivate() => (ActiveItem as IScreen)?.Activate();
    }

    public class Conductor<T> : ConductorBaseWithActiveItem<T> where T : class
    {
        public override void ActivateItem(T item)
        {
            if (item != null && item.Equals(ActiveItem))
            {
                if (IsActive) (item as IScreen)?.Activate();
                return;
            }

            ChangeActiveItem(item, true);
        }

        protected override void OnDeactivate(bool close) => (ActiveItem as IScreen)?.Deactivate(close);

        public class Collection
        {
            public class OneActive : ConductorBaseWithActiveItem<T>
            {
                public BindableCollection<T> Items { get; } = new BindableCollection<T>();

                public override void ActivateItem(T item)
                {
                    if (item != null && item.Equals(ActiveItem))
                    {
                        if (IsActive) (item as IScreen)?.Activate();
                        return;
                    }

                    ChangeActiveItem(item, false);
                }

                /// <summary>
                /// An item that is not yet held is added.
                /// </summary>
                protected override T EnsureItem(T newItem)
                {
                    if (newItem != null && !Items.Contains(newItem)) Items.Add(newItem);
                    return newItem;
                }
            }
        }
    }
}
