namespace DataManagement
{
    /// <summary>
    /// The work that ExternalEventFamilyPlacer does when the external event runs.
    /// </summary>
    public enum ActionType
    {
        Unknown,
        RunFamilyPlacerCmd,
        RunFamilyPlacerCmd_SingleFamily
    }
}
