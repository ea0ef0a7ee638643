namespace Galsanex.Model
{
    /// <summary>
    /// Sort positions of the reserved traits on their forms, in the order the forms show them.
    /// Start places a trait at the top of its form.
    /// </summary>
    public enum ReservedSortOrder
    {
        Start = 0,
        DefaultRecordDate,
        FeatureName,
        Description,
        PointLocation,
        LineGeometry,
        PolygonGeometry,
        Attachment,
        NextEventSchudule,
        Heartbeat,
        Vesicle,
        Gestation,
        NotesField,
        LeftOvary,
        RightOvary,
        Ovulate,
        Bred,
        Pregnant,
        EMTransf,
        Fluid,
        Edema,
        Cervix,
        RightCyst,
        LeftCyst,
        OwnerPrimary,
        Birthdate,
        SecondaryNames,
        OwnedAt,
        LastName,
        Email,
        Phone,
        AddressStreet,
        AddressCity,
        AddressState,
        AddressZip,
        EventReason,
        Event,
    }
}
