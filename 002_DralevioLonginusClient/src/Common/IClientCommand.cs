/*
 * A disposable client command, identified by its Name string.
 */
using System;

namespace Dralevio.Common
{
	public interface IClientCommand : IDisposable
	{
		string Name { get; }
	}
}
