/*
 * Immutable request record naming a target, an action and two identifiers.
 */
namespace Telvinia.Core;
public sealed record ServiceActionRequest(
  string Target,
  string Action,
  string InvocationId,
  string OperationId);
