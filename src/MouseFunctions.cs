namespace SPARTA.Controllers {
    public static class MouseFunctions {
        // The mouse key being set up; its key data tells which macro it runs.
        public static int _selectedKey = 0;
    }
}
