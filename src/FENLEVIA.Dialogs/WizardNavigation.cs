namespace FENLEVIA.Dialogs
{
    /// <summary>
    /// The screens of the New wizard, in the order that Next (+ 1) and Previous (- 1) move through them
    /// </summary>
    public enum WizardNavigation
    {
        /// <summary>
        /// The values start at 0, so reordering them changes the screen order.
        /// </summary>
        ConnectToDatabase,
        SelectStartingPoint,
        ConfigureStartPoint2
    }
}
