/*
 * Keeps the current settings scopes per async flow. Each assignment replaces the holder, so a
 * later assignment cannot change scopes that other flows captured from an earlier one.
 */
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
	public class ServerSettingsScopesAccessor : ISettingsScopesAccessor
	{
		private class ScopesHolder
		{
			public SettingsScope[] Scopes;
		}

		/// <summary>
		/// The field is static, so every instance of this class reads and writes the same per-flow
		/// value.
		/// </summary>
		private static readonly AsyncLocal<ScopesHolder> _currentScopes = new AsyncLocal<ScopesHolder>();

		public SettingsScope[] Scopes
		{
			get
			{
				return _currentScopes.Value?.Scopes;
			}
			set
			{
				ScopesHolder holder = _currentScopes.Value;
				if (holder != null)
				{
					// Clearing the old holder also empties it for child flows that still share it.
					// Assigning null leaves the holder in place, so the getter then returns null.
					holder.Scopes = null;
				}

				if (value != null)
				{
					_currentScopes.Value = new ScopesHolder { Scopes = value };
				}
			}
		}
	}
}
