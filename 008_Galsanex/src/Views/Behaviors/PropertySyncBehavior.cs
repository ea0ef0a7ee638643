/*
 * Mirrors one bindable property from a Source object onto the object the behavior is attached to.
 * Setting Property or Source, attaching, or Source raising PropertyChanged under that property's
 * name each lead to SyncProperty, which copies the current value across. UpdateSource moves the
 * PropertyChanged subscription from the old Source to the new one. A null Source clears the
 * property on the associated object instead of copying.
 */
using System.ComponentModel;

namespace Galsanex.Views.Behaviors;
using Xamarin.Forms;

/// <summary>
///     Syncs a given <see cref="BindableProperty" /> on the associated object to
///     the given <see cref="Source" /> callback.
///     Useful for things where you can't use regular bindings, like binding to a static object or binding
///     something in a <see cref="Style" />.
/// </summary>
public sealed class PropertySyncBehavior : BindableBehavior
{
    public BindableProperty Property
    {
        get => (BindableProperty)GetValue(PropertyProperty);
        set => SetValue(PropertyProperty, value);
    }

    public BindableObject Source
    {
        get => (BindableObject)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// Changing which property is mirrored copies the new property's value at once; before
    /// attachment SyncProperty returns early.
    /// </summary>
    public static readonly BindableProperty PropertyProperty = BindableProperty.Create(nameof(Property),
                                               typeof(BindableProperty),
                                               typeof(PropertySyncBehavior),
                                               null,
                                               BindingMode.OneWay,
                                               null,
                                               (b, _, _) =>
                                               {
                                                   ( b as PropertySyncBehavior )?.SyncProperty();
                                               });

    /// <summary>
    /// Receives the old and new Source so the subscription moves from one to the other. This runs
    /// even before attachment, which is why OnAttachedTo passes Source as both arguments.
    /// </summary>
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source),
                                             typeof(BindableObject),
                                             typeof(PropertySyncBehavior),
                                             null,
                                             BindingMode.OneWay,
                                             null,
                                             (b, o, n) =>
                                             {
                                                 ( b as PropertySyncBehavior )?.UpdateSource(o as BindableObject,
                                                                                        n as BindableObject);
                                             });

    protected override void OnAttachedTo(BindableObject bindable)
    {
        base.OnAttachedTo(bindable);
        // Source may be set before attachment, while AssociatedObject is still null and syncing is
        // skipped. This subscribes to it once and copies the value now.
        UpdateSource(Source, Source);
    }

    /// <summary>
    /// The sync inside UpdateSource still sees the old Source, and ClearValue then resets the
    /// mirrored value. Read-only properties are skipped because ClearValue throws for them.
    /// </summary>
    protected override void OnDetachingFrom(BindableObject bindable)
    {
        UpdateSource(Source, null);
        if ( !Property.IsReadOnly )
            bindable.ClearValue(Property);

        base.OnDetachingFrom(bindable);
    }

    private void SyncProperty()
    {
        if ( AssociatedObject is null )
            return;

        if ( Property is null )
            return;

        if ( Source is null )
        {
            AssociatedObject.ClearValue(Property);
            return;
        }

        // The two validation properties go through Validation's own getters and setters, copying
        // errors and the has-errors flag from Source; any other property is copied by raw value.
        if ( Property.PropertyName == Validation.ErrorsProperty.PropertyName )
        {
            Validation.SetErrors(AssociatedObject, Validation.GetErrors(Source));
        }
        else if ( Property.PropertyName == Validation.HasErrorsProperty.PropertyName )
        {
            Validation.SetHasErrors(AssociatedObject, Validation.GetHasErrors(Source));
        }
        else
        {
            AssociatedObject.SetValueCore(Property, Source.GetValue(Property));
        }
    }

    /// <summary>
    /// Removing before adding means a call with the same object on both sides ends with one
    /// subscription rather than two, even if Source was already subscribed when it was set before
    /// attachment.
    /// </summary>
    private void UpdateSource(BindableObject? oldValue, BindableObject? newValue)
    {
        if ( oldValue is not null )
            oldValue.PropertyChanged -= WhenPropertyChanged;

        if ( newValue is not null )
            newValue.PropertyChanged += WhenPropertyChanged;

        SyncProperty();
    }

    /// <summary>
    /// Matching is by property name string only, so a change on Source under that name triggers a
    /// copy.
    /// </summary>
    private void WhenPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if ( Property is null )
            return;

        if ( e.PropertyName == Property.PropertyName )
            SyncProperty();
    }
}
