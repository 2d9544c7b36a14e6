/*
 * Holds one scan's identifier, root paths, UTC start time, optional completion time and byte total
 * as an init-only record with no constructor, so any member left out of the initializer keeps its
 * default value.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.AutoBeast.Scanning;

internal sealed record StorageHistoryMirror
{
	private readonly string _scanId;

	private readonly List<string> _roots;

	private readonly DateTime _startedUtc;

	private readonly DateTime? _completedUtc;

	private readonly long _totalBytes;

	public string ScanId
	{
		get => _scanId;
		init => _scanId = value;
	}

	/// <summary>
	/// Init fixes only the list reference, so items can still be added or removed after
	/// construction.
	/// </summary>
	public List<string> Roots
	{
		get => _roots;
		init => _roots = value;
	}

	public DateTime StartedUtc
	{
		get => _startedUtc;
		init => _startedUtc = value;
	}

	public DateTime? CompletedUtc
	{
		get => _completedUtc;
		init => _completedUtc = value;
	}

	public long TotalBytes
	{
		get => _totalBytes;
		init => _totalBytes = value;
	}
}
