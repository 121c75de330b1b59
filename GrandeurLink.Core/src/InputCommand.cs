/*
 * Describes one input action as a type string plus optional fields, where Count defaults to 1 and
 * Dx and Dy default to 0.
 */
namespace GrandeurLink.Core;

public sealed record InputCommand(
    string Type,
    string? Key = null,
    string? Text = null,
    string? Button = null,
    int Count = 1,
    double Dx = 0,
    double Dy = 0,
    double? X = null,
    double? Y = null);
