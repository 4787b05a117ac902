using System.Diagnostics;

using Microsoft.VisualBasic.CompilerServices;



namespace CTMS_Trans_timer.My
{
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	[global::System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
	internal class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.ConsoleApplicationBase
	{
		[global::System.Diagnostics.DebuggerNonUserCode()]
		public MyApplication()
		{
		}
	}
}
