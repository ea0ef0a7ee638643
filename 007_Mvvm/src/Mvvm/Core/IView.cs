namespace Mvvm.Core
{
	/// <summary>
	/// DataContext holds the object the view binds to.
	/// </summary>
	public interface IView
	{
		object DataContext { get; set; }
	}
}
