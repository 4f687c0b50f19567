using System;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// The declarative meaning of one owner-relative content attachment.
/// </summary>
internal sealed record RegionContent(Type Owner, string Region, Type Target,
    string Name, object Key, object Input);
