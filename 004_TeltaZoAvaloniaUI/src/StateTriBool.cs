namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// A parameter default with a third, undecided state beside true and false. The command panel
	/// reads only plain bool defaults as an expander's initial state; a tri-state default leaves
	/// the expander open.
	/// </summary>
	public enum StateTriBool
	{
		False,
		True,
		Indeterminate
	}
}
