namespace DorneBex.DataSync.Template
{
	/// <summary>
	/// The vertical datum a project stores its heights in. Several names are used across the code
	/// for the same datum: Hae is the ellipsoid, NAVD88 and Local are the heights of a geoid model,
	/// and None is the default, the heights as the receiver reports them (Legacy).
	/// </summary>
	public enum VerticalDatum
	{
		Legacy = 0,
		Ellipsoid = 1,
		GeoidModel = 2,

		None = Legacy,
		Hae = Ellipsoid,
		NAVD88 = GeoidModel,
		Local = GeoidModel,
	}
}
