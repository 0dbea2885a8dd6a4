// Stands in for Prism's DelegateCommandBase: ICommand plumbing, CanExecuteChanged and property observation.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>Shared part of <see cref="DelegateCommand"/> and <see cref="DelegateCommand{T}"/>.</summary>
    public abstract class DelegateCommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>Tells bound controls to query CanExecute again.</summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        void ICommand.Execute(object parameter) => Execute(parameter);

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        /// <summary>Raises CanExecuteChanged whenever the property named by <paramref name="propertyExpression"/>
        /// (a property of an INotifyPropertyChanged owner, usually the view model) changes.</summary>
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            var body = propertyExpression.Body is UnaryExpression unary ? unary.Operand : propertyExpression.Body;
            if (!(body is MemberExpression member) || member.Expression == null)
            {
                throw new NotSupportedException("Only a property of an object can be observed: " + propertyExpression);
            }
            var owner = Expression.Lambda(member.Expression).Compile().DynamicInvoke() as INotifyPropertyChanged;
            if (owner == null)
            {
                throw new NotSupportedException("The owner of the observed property must implement INotifyPropertyChanged: " + propertyExpression);
            }
            var name = member.Member.Name;
            owner.PropertyChanged += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                {
                    RaiseCanExecuteChanged();
                }
            };
        }
    }
}
