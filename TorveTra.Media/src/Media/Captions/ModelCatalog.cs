/*
 * Delegate opening a body stream, with optional length, for an address.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorveTra.Media.Captions;

public delegate Task<(Stream Body, long? Length)>
    ModelSource(Uri address, CancellationToken cancel);
