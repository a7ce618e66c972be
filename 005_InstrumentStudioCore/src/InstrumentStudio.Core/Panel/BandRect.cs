/*
 * Rectangle in doubles that counts as visible only when both width and height are at least 1.
 */
namespace InstrumentStudio.Core.Panel;

public readonly record struct BandRect(double X, double Y, double Width, double Height)
{
    public bool Visible => Width >= 1 && Height >= 1;
}
