namespace Meltavik
{
    // True while a modal pane (the report pane) owns the mouse: the views beneath take no clicks.
    public static class UiState
    {
        public static bool Blocking;
    }
}
