/// <summary>
/// The kind of object a PrefabLabData describes; objects made before the lab's types default to Old.
/// </summary>
public enum PrefabLabObjectType
{
	Old
}
