// Stand-in for DevExpress MVVM (DevExpress.Mvvm*): commands, view model base, services and
// behaviors, and the dependency property registrator, as far as the tree calls them.
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public enum MessageButton { OK, OKCancel, YesNoCancel, YesNo }
    public enum MessageIcon { None, Error, Question, Warning, Information }
    public enum MessageResult { None, OK, Cancel, Yes, No }

    public interface IMessageBoxService
    {
        MessageResult Show(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult);
    }

    public static class MessageBoxServiceExtensions
    {
        public static MessageResult ShowMessage(this IMessageBoxService service, string messageBoxText, string caption, MessageButton button, MessageIcon icon)
        {
            return service.Show(messageBoxText, caption, button, icon, MessageResult.None);
        }
    }

    public interface IServiceContainer
    {
        void RegisterService(object service);
        T GetService<T>() where T : class;
    }

    public interface ISupportServices
    {
        IServiceContainer ServiceContainer { get; }
    }

    /// <summary>Services in the order they were registered; the first of a type wins.</summary>
    public class ServiceContainer : IServiceContainer
    {
        readonly List<object> services = new List<object>();
        public void RegisterService(object service)
        {
            if (!services.Contains(service))
                services.Add(service);
        }
        public T GetService<T>() where T : class
        {
            return services.OfType<T>().FirstOrDefault();
        }
    }

    public abstract class BindableBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class ViewModelBase : BindableBase, ISupportServices
    {
        IServiceContainer serviceContainer;
        public IServiceContainer ServiceContainer => serviceContainer ??= new ServiceContainer();
        protected T GetService<T>() where T : class
        {
            return ServiceContainer.GetService<T>();
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        readonly Action<T> execute;
        readonly Func<T, bool> canExecute;
        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        /// <summary>
        /// A parameter that is not already a T becomes default(T), for example the string "5" for a
        /// DelegateCommand&lt;int&gt; arrives as 0. DevExpress DelegateCommand&lt;T&gt; would
        /// convert such a parameter to T instead.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter is T t ? t : default);
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                execute(parameter is T t ? t : default);
        }
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(_ => execute(), canExecute == null ? null : _ => canExecute()) { }
    }

    /// <summary>Runs an asynchronous action; it cannot run again while it runs.</summary>
    public class AsyncCommand : ICommand
    {
        readonly Func<System.Threading.Tasks.Task> execute;
        readonly Func<bool> canExecute;
        public AsyncCommand(Func<System.Threading.Tasks.Task> execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }
        /// <summary>
        /// IsExecuting raises no change notification in this stub, so a binding to it does not
        /// update when the command starts or finishes, unlike the DevExpress AsyncCommand.
        /// </summary>
        public bool IsExecuting { get; private set; }
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        public bool CanExecute(object parameter) => !IsExecuting && (canExecute == null || canExecute());
        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter))
                return;
            IsExecuting = true;
            try { await execute(); }
            finally
            {
                IsExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}

namespace DevExpress.Mvvm.Native
{
    public static class DelegateCommandFactory
    {
        public static ICommand Create(Action execute) => new DelegateCommand(execute);
        public static ICommand Create(Action execute, Func<bool> canExecute) => new DelegateCommand(execute, canExecute);
        public static ICommand Create<T>(Action<T> execute) => new DelegateCommand<T>(execute);
    }

    public static class MayBe
    {
        public static void Do<T>(this T input, Action<T> action) where T : class
        {
            if (input != null)
                action(input);
        }
        public static TResult With<TInput, TResult>(this TInput input, Func<TInput, TResult> evaluator) where TInput : class where TResult : class
        {
            return input == null ? null : evaluator(input);
        }
    }
}

namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class POCOViewModelAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { }
}

namespace DevExpress.Mvvm.POCO
{
    /// <summary>The stand-in builds the view model itself, without a generated subclass.</summary>
    public static class ViewModelSource
    {
        /// <summary>
        /// DevExpress generates a subclass here that makes virtual properties raise PropertyChanged
        /// and turns public methods into commands. This stub only runs the constructor, so the
        /// instance has no generated properties or commands.
        /// </summary>
        public static T Create<T>(Expression<Func<T>> constructorExpression) where T : class
        {
            return constructorExpression.Compile()();
        }
    }
}

namespace DevExpress.Mvvm.UI.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }
        public void Attach(DependencyObject obj)
        {
            AssociatedObject = obj;
            OnAttached();
        }
        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }
        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Attaches each behavior to the owner as it is added and detaches it on removal.</summary>
    public class BehaviorCollection : Collection<Behavior>
    {
        readonly DependencyObject owner;
        public BehaviorCollection(DependencyObject owner) { this.owner = owner; }
        /// <summary>
        /// Only Add/Insert and Remove/RemoveAt pass through these overrides. Clear and replacing an
        /// item by index do not detach or attach, which the DevExpress collection does on every
        /// change.
        /// </summary>
        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(owner);
        }
        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }
    }

    public static class Interaction
    {
        static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("BehaviorsInternal", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject d)
        {
            var behaviors = (BehaviorCollection)d.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(d);
                d.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}

namespace DevExpress.Mvvm.UI
{
    using DevExpress.Mvvm.UI.Interactivity;

    /// <summary>
    /// A service attached to a view registers itself with the view model in the view's
    /// DataContext, where the view model finds it by its interface.
    /// </summary>
    public abstract class ServiceBase : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject.DataContext is ISupportServices support)
                support.ServiceContainer.RegisterService(this);
            AssociatedObject.DataContextChanged += OnDataContextChanged;
        }
        protected override void OnDetaching()
        {
            AssociatedObject.DataContextChanged -= OnDataContextChanged;
            base.OnDetaching();
        }
        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ISupportServices support)
                support.ServiceContainer.RegisterService(this);
        }
    }

    public class CurrentWindowService : ServiceBase
    {
        public Window ActualWindow => AssociatedObject == null ? null : Window.GetWindow(AssociatedObject);
    }
}

namespace DevExpress.Mvvm.UI.Native
{
    /// <summary>
    /// Registers dependency properties of T; each property is named after the CLR member the
    /// expression names (or after the Get method of an attached property).
    /// </summary>
    public class DependencyPropertyRegistrator<T> where T : DependencyObject
    {
        public static DependencyPropertyRegistrator<T> New() => new DependencyPropertyRegistrator<T>();

        static string GetName(LambdaExpression expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            if (body is MemberExpression member)
                return member.Member.Name;
            if (body is MethodCallExpression call && call.Method.Name.StartsWith("Get"))
                return call.Method.Name.Substring(3);
            throw new ArgumentException("The expression names no property.", nameof(expression));
        }

        public DependencyPropertyRegistrator<T> Register<TProperty>(Expression<Func<T, TProperty>> property, out DependencyProperty propertyField)
        {
            return Register(property, out propertyField, default(TProperty));
        }
        public DependencyPropertyRegistrator<T> Register<TProperty>(Expression<Func<T, TProperty>> property, out DependencyProperty propertyField, TProperty defaultValue)
        {
            return Register(property, out propertyField, defaultValue, FrameworkPropertyMetadataOptions.None);
        }
        public DependencyPropertyRegistrator<T> Register<TProperty>(Expression<Func<T, TProperty>> property, out DependencyProperty propertyField, TProperty defaultValue, FrameworkPropertyMetadataOptions options)
        {
            propertyField = DependencyProperty.Register(GetName(property), typeof(TProperty), typeof(T), new FrameworkPropertyMetadata(defaultValue, options));
            return this;
        }
        public DependencyPropertyRegistrator<T> Register<TProperty>(Expression<Func<T, TProperty>> property, out DependencyProperty propertyField, TProperty defaultValue, Action<T> changedCallback, FrameworkPropertyMetadataOptions options = FrameworkPropertyMetadataOptions.None)
        {
            return Register(property, out propertyField, defaultValue, (d, e) => changedCallback(d), options);
        }
        public DependencyPropertyRegistrator<T> Register<TProperty>(Expression<Func<T, TProperty>> property, out DependencyProperty propertyField, TProperty defaultValue, Action<T, DependencyPropertyChangedEventArgs> changedCallback, FrameworkPropertyMetadataOptions options = FrameworkPropertyMetadataOptions.None)
        {
            propertyField = DependencyProperty.Register(GetName(property), typeof(TProperty), typeof(T),
                new FrameworkPropertyMetadata(defaultValue, options, (d, e) => changedCallback((T)d, e)));
            return this;
        }
        public DependencyPropertyRegistrator<T> RegisterReadOnly<TProperty>(Expression<Func<T, TProperty>> property, out DependencyPropertyKey propertyFieldKey, out DependencyProperty propertyField, TProperty defaultValue)
        {
            propertyFieldKey = DependencyProperty.RegisterReadOnly(GetName(property), typeof(TProperty), typeof(T), new FrameworkPropertyMetadata(defaultValue));
            propertyField = propertyFieldKey.DependencyProperty;
            return this;
        }
        public DependencyPropertyRegistrator<T> RegisterAttachedReadOnly<TTarget, TProperty>(Expression<Func<TTarget, TProperty>> getMethod, out DependencyPropertyKey propertyFieldKey, out DependencyProperty propertyField, TProperty defaultValue, FrameworkPropertyMetadataOptions options = FrameworkPropertyMetadataOptions.None)
        {
            propertyFieldKey = DependencyProperty.RegisterAttachedReadOnly(GetName(getMethod), typeof(TProperty), typeof(T), new FrameworkPropertyMetadata(defaultValue, options));
            propertyField = propertyFieldKey.DependencyProperty;
            return this;
        }
        /// <summary>Makes T look up its own style (DefaultStyleKey = typeof(T)).</summary>
        public DependencyPropertyRegistrator<T> OverrideDefaultStyleKey()
        {
            var field = typeof(FrameworkElement).GetField("DefaultStyleKeyProperty", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            ((DependencyProperty)field.GetValue(null)).OverrideMetadata(typeof(T), new FrameworkPropertyMetadata(typeof(T)));
            return this;
        }
    }

    public static class ServiceTemplatePropertyRegistrator
    {
        /// <summary>
        /// Registers a DataTemplate property whose content is the service; the accessor builds the
        /// service from the owner's template and runs the action with it (nothing when no template).
        /// </summary>
        public static DependencyPropertyRegistrator<T> RegisterServiceTemplateProperty<T, TService>(DependencyPropertyRegistrator<T> registrator, Expression<Func<T, DataTemplate>> property, out DependencyProperty propertyField, out Action<T, Action<TService>> serviceAccessor)
            where T : DependencyObject where TService : class
        {
            registrator.Register(property, out propertyField, null);
            var templateProperty = propertyField;
            serviceAccessor = (owner, action) => {
                var service = ((DataTemplate)owner.GetValue(templateProperty))?.LoadContent() as TService;
                if (service != null)
                    action(service);
            };
            return registrator;
        }
    }
}
