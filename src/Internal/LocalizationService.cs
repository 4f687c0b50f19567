using System.Collections.Frozen;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using Confio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace Ixvidor.Avalonia.Internal;

[SettingsSection("Localization")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class LocalizationSettings : IValidatableSettings
{
	/// <summary>The user's preferred UI culture; when none is saved, the application's default applies.</summary>
	public string? Culture { get; set; }

	/// <summary>Validates the culture name the user saved.</summary>
	public void Validate()
	{
		if (Culture is not null)
			LocalizationOptions.ParseCulture(Culture);
	}
}

internal sealed class LocalizationService : ILocalizationService, IHostedLifecycleService, IAsyncDisposable
{
	private readonly CultureInfo _defaultCulture;
	private readonly SourceState[] _sources;
	private readonly Dictionary<string, Dictionary<string, LocalizationOverride>> _overrides =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly ISettings<LocalizationSettings>? _settings;
	private readonly ILogger<LocalizationService> _logger;
	private readonly SemaphoreSlim _changes = new(1, 1);
	private readonly object _stopLock = new();
	private LocalizationTextSet? _texts;
	private IDisposable? _subscription;
	private Task? _stopTask, _refreshTask = Task.CompletedTask;
	private string? _observedPreference;
	private int _refreshQueued;
	private volatile bool _started, _stopping;

	/// <summary>Creates the localization runtime service; the host's lifetime service then starts and stops it.</summary>
	public LocalizationService(
		LocalizationOptions options,
		IEnumerable<LocalizationSourceRegistration> sources,
		IEnumerable<LocalizationOverride> overrides,
		IServiceProvider services,
		ISettings<LocalizationSettings>? settings,
		ILogger<LocalizationService> logger)
	{
		_defaultCulture = options.DefaultCulture is null
			? CultureInfo.GetCultureInfo(CultureInfo.CurrentUICulture.Name)
			: LocalizationOptions.ParseCulture(options.DefaultCulture);
		AvailableCultures = Array.AsReadOnly(
			options.AvailableCultures.Select(LocalizationOptions.ParseCulture).ToArray());
		_sources = sources.Select(item => new SourceState(
			item.Description, item.Create(services))).ToArray();
		_settings = settings;
		_logger = logger;
		foreach (var value in overrides)
		{
			if (!_overrides.TryGetValue(value.Culture, out var byKey))
				_overrides.Add(value.Culture, byKey = new Dictionary<string, LocalizationOverride>(StringComparer.Ordinal));
			// A duplicate culture and key pair from two owners is rejected at construction instead
			// of letting one override win silently.
			if (!byKey.TryAdd(value.Key, value))
				throw new InvalidOperationException(
					$"Localization override '{value.Key}' for '{value.Culture}' is declared by both '{byKey[value.Key].Owner}' and '{value.Owner}'.");
		}
	}

	/// <summary>The current UI culture.</summary>
	public CultureInfo Culture => Volatile.Read(ref _texts)?.Culture ?? _defaultCulture;

	/// <summary>The UI cultures the application offers.</summary>
	public IReadOnlyList<CultureInfo> AvailableCultures { get; }

	/// <inheritdoc />
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>Reads, safely on the UI thread, the text that the current culture and its fallback chain determine.</summary>
	public bool TryGetText(string key, [NotNullWhen(true)] out string? text)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		var current = Volatile.Read(ref _texts);
		text = null;
		return current is not null && current.TryGetText(key, out text);
	}

	/// <inheritdoc />
	public async Task StartingAsync(CancellationToken cancellationToken)
	{
		await _changes.WaitAsync(cancellationToken);
		try
		{
			ObjectDisposedException.ThrowIf(_stopping, this);
			// The subscription is made before the first read, so a change that lands between the
			// read and the commit still queues a refresh.
			_subscription = _settings?.OnChange(_ => QueueRefresh());
			var target = await PreparePreferenceAsync(cancellationToken);
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				_started = true;
				// The first commit always notifies, even when the culture equals the default, so
				// bindings made before startup re-read their text.
				Commit(target, forceNotification: true);
			});
		}
		finally
		{
			_changes.Release();
			// This runs after the gate is released. An outside change that arrived during startup
			// is then picked up.
			QueueRefresh();
		}
	}

	/// <summary>Switches to the given culture and saves the preference; a change that has already happened is not silently rolled back.</summary>
	public Task SetAsync(string culture, CancellationToken cancellationToken = default) =>
		ChangeAsync(LocalizationOptions.ParseCulture(culture), false, cancellationToken);

	/// <summary>Removes the user's preference and restores the application's default culture.</summary>
	public Task ResetAsync(CancellationToken cancellationToken = default) =>
		ChangeAsync(_defaultCulture, true, cancellationToken);

	private async Task ChangeAsync(CultureInfo culture, bool reset, CancellationToken cancellationToken)
	{
		await _changes.WaitAsync(cancellationToken);
		try
		{
			ObjectDisposedException.ThrowIf(_stopping, this);
			if (!_started)
				throw new InvalidOperationException("Localization is available after the desktop host has started.");
			var target = await PrepareAsync(culture, cancellationToken);
			cancellationToken.ThrowIfCancellationRequested();
			if (_settings is not null)
			{
				if (reset) await _settings.ResetAsync(cancellationToken);
				else await _settings.SaveAsync(new() { Culture = culture.Name }, cancellationToken);
			}
			try
			{
				// The texts are prepared again from the stored value, not the requested culture.
				// The store may normalize the value, or an outside edit may land after the save,
				// and the committed texts must match what was actually persisted.
				if (_settings is not null)
					target = await PreparePreferenceAsync(CancellationToken.None);
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					// Cancellation is honored at this point only when nothing was persisted. Once
					// a save or reset has happened, the commit always runs.
					if (_settings is null) cancellationToken.ThrowIfCancellationRequested();
					// The selected language has already been persisted. Update the
					// consumers even when the caller's wait was cancelled after that
					// boundary, so observers cannot miss a committed preference.
					Commit(target);
				});
			}
			catch (Exception error) when (_settings is not null)
			{
				throw new InvalidOperationException(
					"The language preference was saved, but applying it or notifying consumers failed.",
					error);
			}
		}
		finally
		{
			_changes.Release();
			QueueRefresh();
		}
	}

	// Reads the user's preference and prepares its texts. If the preference changes meanwhile,
	// they are prepared again until the preference they were prepared for is the one saved.
	private async Task<LocalizationTextSet> PreparePreferenceAsync(CancellationToken cancellationToken)
	{
		while (true)
		{
			var preference = _settings?.Read().Culture;
			var culture = preference is null ? _defaultCulture : LocalizationOptions.ParseCulture(preference);
			var target = await PrepareAsync(culture, cancellationToken);
			// The preference is read again after the awaits. A save or outside edit made while
			// sources were loading makes the prepared set stale, so the loop prepares again until
			// the value is the same before and after.
			if (SamePreference(preference, _settings?.Read().Culture))
			{
				_observedPreference = preference;
				return target;
			}
		}
	}

	private async Task<LocalizationTextSet> PrepareAsync(CultureInfo culture, CancellationToken cancellationToken)
	{
		var cultures = new List<CultureInfo>();
		for (var current = culture; ; current = current.Parent)
		{
			cultures.Add(current);
			// The invariant culture has an empty name and is its own parent, so this check is the
			// only way the loop ends.
			if (current.Name.Length == 0)
				break;
		}
		var overrideLayers = cultures.Select(item => _overrides.TryGetValue(item.Name, out var values)
			? values.ToFrozenDictionary(pair => pair.Key, pair => pair.Value.Text, StringComparer.Ordinal)
			: (IReadOnlyDictionary<string, string>)FrozenDictionary<string, string>.Empty).ToArray();
		var owners = new Dictionary<string, LocalizationTextSet.Group>(StringComparer.Ordinal);
		foreach (var source in _sources)
		{
			var layers = new IReadOnlyDictionary<string, string>[cultures.Count];
			// Layers load from the invariant root toward the requested culture. Index 0 is still
			// the most specific culture. For example, "zh-Hans-CN" gives the layers [zh-Hans-CN,
			// zh-Hans, zh, ""].
			for (var i = cultures.Count - 1; i >= 0; i--)
				layers[i] = await source.LoadAsync(cultures[i], cancellationToken);
			var group = new LocalizationTextSet.Group(source.Description, layers);
			foreach (var layer in layers)
			{
				foreach (var key in layer.Keys)
				{
					// A key may appear in several layers of the same source. It is an error only
					// when two different sources supply the same key and no override decides it.
					if (!owners.TryAdd(key, group) && !ReferenceEquals(owners[key], group) && !overrideLayers.Any(item => item.ContainsKey(key)))
						throw new InvalidOperationException(
							$"Localization key '{key}' is owned by both '{owners[key].Source}' and '{source.Description}'. Use an explicit override.");
				}
			}
		}
		// An override must replace a key that some source supplies. Unknown override keys fail
		// preparation instead of being silently ignored.
		foreach (var layer in overrideLayers)
		{
			foreach (var key in layer.Keys)
				if (!owners.ContainsKey(key))
					throw new InvalidOperationException(
						$"Localization override '{key}' does not identify a registered text.");
		}
		return new LocalizationTextSet(culture, owners.ToFrozenDictionary(StringComparer.Ordinal), overrideLayers);
	}

	private void Commit(LocalizationTextSet texts, bool forceNotification = false)
	{
		Dispatcher.UIThread.VerifyAccess();
		// Culture is compared before the write, while it still reports the previous set. Reloads
		// that keep the culture swap the texts without raising PropertyChanged.
		var changed = Culture.Name != texts.Culture.Name;
		Volatile.Write(ref _texts, texts);
		if (changed || forceNotification)
			PropertyChanged?.Invoke(this, new(nameof(Culture)));
	}

	private void QueueRefresh()
	{
		// The exchange lets at most one refresh post wait in the dispatcher queue. Bursts of
		// change notifications collapse into one pass, and the flag is cleared before the gate is
		// tried so a later change can queue again.
		if (_settings is null || _stopping || Interlocked.Exchange(ref _refreshQueued, 1) != 0)
			return;
		Dispatcher.UIThread.Post(() =>
		{
			Interlocked.Exchange(ref _refreshQueued, 0);
			// Wait(0) only tries the gate. If a set, reset or stop holds it, this refresh is
			// skipped, and that holder calls QueueRefresh again when it releases, so the newest
			// preference is still applied later.
			if (_stopping || !_started || !_changes.Wait(0))
				return;
			_refreshTask = RefreshAsync();
		});
	}

	private async Task RefreshAsync()
	{
		try
		{
			var preference = _settings!.Read().Culture;
			if (SamePreference(preference, _observedPreference))
				return;
			_observedPreference = preference;
			var target = await PreparePreferenceAsync(CancellationToken.None);
			await Dispatcher.UIThread.InvokeAsync(() => Commit(target));
		}
		catch (Exception error)
		{
			// Never restore a previously successful preference after the runtime has
			// accepted this configuration snapshot. Rolling back here could roll back
			// a later successful change and resurrect a language the user has replaced.
			_logger.LogError(error, "The reloaded language preference could not be applied. The configuration snapshot was not rolled back.");
		}
		finally
		{
			// The gate is taken in the posted callback and released here. Every path out of
			// RefreshAsync, including the early return, must reach this line or later changes and
			// StopCoreAsync would wait forever.
			_changes.Release();
			// A reload can arrive while this first snapshot is still being prepared.
			// Process the newest observed value rather than waiting for an unrelated
			// later configuration write.
			if (!SamePreference(_observedPreference, _settings!.Read().Culture))
				QueueRefresh();
		}
	}

	private static bool SamePreference(string? left, string? right) =>
		string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

	private sealed class SourceState(string description, ILocalizationSource source)
	{
		private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _loaded = new(StringComparer.OrdinalIgnoreCase);
		public string Description { get; } = description;

		public async ValueTask<IReadOnlyDictionary<string, string>> LoadAsync(
			CultureInfo culture, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Loaded cultures are cached by name per source for the service's lifetime. Later
			// switches reuse them without calling the source again.
			if (_loaded.TryGetValue(culture.Name, out var loaded))
				return loaded;
			try
			{
				var texts = await source.LoadAsync(culture, cancellationToken);
				var materialized = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (var (key, text) in texts)
				{
					ArgumentException.ThrowIfNullOrWhiteSpace(key);
					ArgumentNullException.ThrowIfNull(text);
					materialized.Add(key, text);
				}
				var frozen = materialized.ToFrozenDictionary(StringComparer.Ordinal);
				_loaded.Add(culture.Name, frozen);
				return frozen;
			}
			catch (Exception error) when (error is not OperationCanceledException)
			{
				throw new InvalidOperationException(
					$"Failed to prepare localization source '{Description}' for '{culture.Name}'.", error);
			}
		}
	}

	public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public Task StoppingAsync(CancellationToken cancellationToken) => StopAsync(cancellationToken);
	public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public Task StopAsync(CancellationToken cancellationToken)
	{
		// Every stop and dispose call shares one StopCoreAsync run. A caller's token only limits
		// its own wait, not the shutdown itself.
		lock (_stopLock) return (_stopTask ??= StopCoreAsync()).WaitAsync(cancellationToken);
	}
	// Normal host stopping uses StopAsync. IAsyncDisposable is the terminal owner path
	// for applications that construct or replace this singleton outside a host.
	public ValueTask DisposeAsync() => new(StopAsync(CancellationToken.None));

	private async Task StopCoreAsync()
	{
		// The flag is set before waiting on the gate. No new refresh can be queued, and any change
		// call still waiting fails once it gets the gate.
		_stopping = true;
		await _changes.WaitAsync();
		try
		{
			// The last refresh started is awaited while the gate is held, so no refresh commits
			// after the service reports stopped.
			await _refreshTask!;
			_subscription?.Dispose();
			_subscription = null;
			_started = false;
		}
		finally { _changes.Release(); }
	}
}
