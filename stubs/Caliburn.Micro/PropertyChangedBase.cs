// Stand-in for Caliburn.Micro 3: the base of bindable objects, written from the callers (view
// models and models call NotifyOfPropertyChange(() => Property); the string form is internal, for
// the stand-in's own screens). The change is raised on the UI thread, through Execute.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Caliburn.Micro
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal void NotifyOfPropertyChange(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) Execute.OnUIThread(() => handler(this, new PropertyChangedEventArgs(propertyName)));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            NotifyOfPropertyChange(((MemberExpression)body).Member.Name);
        }
    }
}
