using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.Mutable;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
  public class RatingTraitDataEditor : TraitDataEditor<MutableNumberTraitData>
  {
    /// <summary>
    /// Creates a new RatingTraitDataEditor.
    /// </summary>
    /// <param name="host"><see cref="RecordValueEditor"/></param>
    /// <param name="traitData">a <see cref="MutableNumberTraitData"/> for collecting data about a RecordTypeTrait of type RAT on a Feature</param>
    public RatingTraitDataEditor(IRecordValueEditor host, MutableNumberTraitData traitData) : base(host, traitData)
    {
      _metaData = GetNumericMetaData();
      RatingCommand = new RelayCommand<int>(SelectRating);

      // A stored value is loaded only for an active original record; otherwise the editor starts
      // empty.
      if (TraitData.Original?.IsActive == true)
        Value = (int)TraitData.Value;

      // only enable number buttons within validation range
      for (var i = 0; i <= 9; i++)
      {
        NumPadKey key = (NumPadKey)i;
        // Only digits 0 to 9 exist as keys, so with the defaults of 0 and 4 the keys 5 through 9
        // are disabled; a range beyond 9 enables every key.
        if (i < MinValue || i > MaxValue)
          DisabledKeys.Add(key);
      }
    }
    readonly Galsanex.Storage.Model.MetaData.NumericTraitMetaData _metaData;

    /// <summary>
    /// The Minimum value allowed
    /// </summary>
    public int MinValue => (int)(_metaData?.MinValue ?? 0);

    /// <summary>
    /// What is the maximum allowed value of this TraitData
    /// </summary>
    public int MaxValue => (int)(_metaData?.MaxValue ?? 4);

    /// <summary>
    /// How many rates are allowed
    /// </summary>
    public int RatingSize => MaxValue - MinValue;

    /// <summary>
    /// Whether this TraitData has a value defined
    /// </summary>
    public override bool HasValue => Value != null;


    int? _value;
    public int? Value
    {
      get => _value;
      set
      {
        // When the same value is set again, SetProperty returns false and validity is left
        // unchanged, but a non-null value still refreshes the display and advances, so tapping the
        // current rating moves on.
        if (SetProperty(ref _value, value))
        {
          if (value == null)
          {
            DisplayValue = null;
            // An empty rating is valid only when the trait is not required.
            IsValid = !RecordTypeTrait.Required;
          }
          else
          {
            DisplayValue = value.ToString();

            // Out-of-range values are kept and shown but marked invalid and do not advance.
            if (value >= MinValue && value <= MaxValue)
            {
              IsValid = true;
              GoNext().SafeFireAndForget();
            }
            else
              IsValid = false;
          }
        }
        else if (value != null)
        {
          DisplayValue = value.ToString();
          GoNext().SafeFireAndForget();
        }
      }
    }

    public RelayCommand<int> RatingCommand { get; }

    void SelectRating(int value)
    {
      Value = value;
    }


    /// <summary>
    /// Gets the non-formatted value of this TraitData from <see cref="TraitData"/> 
    /// </summary>
    /// <returns></returns>
    public override object GetRawValue()
    {
      return TraitData?.Value;
    }

    /// <summary>
    /// Set the value of the number pad from a key press
    /// </summary>
    /// <param name="key"><see cref="NumPadKey"/></param>
    /// <returns></returns>
    public override async Task<bool> HandleNumPadKey(NumPadKey key)
    {
      if (await base.HandleNumPadKey(key))
        return true;

      // Keys the base class did not handle are taken as the digit they cast to.
      SelectRating((int)key);

      return true;
    }

    /// <summary>
    /// Set the associated <see cref="TraitData"/> to the value of this editor if the value if valid
    /// </summary>
    /// <returns>true if the value was successfully set on <see cref="TraitData"/></returns>
    protected internal override bool CommitToTraitData()
    {
      // Nothing is written back while the rating is empty, so the stored value stays as it was.
      if (DisplayValue == null
        || Value == null)
        return false;

      TraitData.Value = (long)Value;
      return true;
    }
  }
}
