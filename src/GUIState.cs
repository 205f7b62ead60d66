/// <summary>
/// One screen of the menu; GameGUI makes a new one on every switch and draws it from OnGUI.
/// </summary>
public abstract class GUIState
{
	public virtual void Enter()		{}
	public virtual void Exit()		{}
	public abstract void Draw();
}
