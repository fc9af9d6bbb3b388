/// <summary>
/// Reads an image file into buf, which comes in filled with 0xFF, and gives the lowest and
/// highest addresses written.
/// </summary>
public interface IFilePaser
{
	void read(string file, byte[] buf, ref uint startaddr, ref uint endaddr);
}
