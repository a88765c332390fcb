namespace ValvoVia.Terminal
{
    // A position on the terminal grid (column X, row Y).
    public struct IntegerPoint
    {
        public int X;
        public int Y;
    }
}
