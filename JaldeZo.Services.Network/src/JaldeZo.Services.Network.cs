/*
 * Declares the enum for what to do when a key is missing.
 */
namespace JaldeZo.Services.Network;

internal enum MissingKeyPolicy { Create, Skip, Fail }
