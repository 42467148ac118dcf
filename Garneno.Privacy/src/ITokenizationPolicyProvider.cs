/*
 * Supplies a TokenizationPolicy on request through its single method.
 */
namespace Garneno.Privacy;

public interface ITokenizationPolicyProvider
{
	TokenizationPolicy GetPolicy();
}
