/// <summary>
/// The race itself draws no menu; the HUD is the player's Gui prefab.
/// </summary>
public class GUIGame : GUIState
{
	public override void Draw()
	{
	}
}
