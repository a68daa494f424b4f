/// <summary>
/// Three horizontal alignment choices, numbered 0 to 2 from left to right.
/// </summary>
public enum Alignment
{
	Left = 0,
	Center = 1,
	Right = 2,
}
