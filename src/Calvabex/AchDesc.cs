/*
 * Value holder for an achievement's name, body and picture strings; it counts as empty when all
 * three are null or empty.
 */
namespace Calvabex
{
public struct AchDesc
{
	public string name, body, pic;

	public AchDesc (string name, string body, string pic)
	{ this.name = name; this.body = body; this.pic = pic; }

	public bool IsEmpty ()
	{
		return string.IsNullOrEmpty (name) && string.IsNullOrEmpty (body)
			&& string.IsNullOrEmpty (pic);
	}

	public void Clear ()
	{ name = body = pic = null; }
}
}
