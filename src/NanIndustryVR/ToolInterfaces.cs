using BaroqueUI;

namespace NanIndustryVR
{
	/// <summary>
	/// A toolbox entry that runs a command when it is released on (GrayTool.isCommand).
	/// </summary>
	public interface IExecuteCmd
	{
		void Execute(Controller ctrl);
	}

	/// <summary>
	/// A command entry that follows the hand while it is the hovered option; HoverReset is called
	/// each time the toolbox opens.
	/// </summary>
	public interface IHoverCmd
	{
		void Hover(Controller ctrl);
		void HoverReset();
	}

	/// <summary>
	/// An entry that is left out of the toolbox while ShowTool returns false.
	/// </summary>
	public interface IOptionalTool
	{
		bool ShowTool();
	}

	/// <summary>
	/// An entry that is shown but cannot be picked while ToolDisabled returns true.
	/// </summary>
	public interface IToolDisabled
	{
		bool ToolDisabled();
	}

	/// <summary>
	/// Called once when the toolbox has placed the entry on its curve.
	/// </summary>
	public interface IStartTool
	{
		void StartTool();
	}
}
