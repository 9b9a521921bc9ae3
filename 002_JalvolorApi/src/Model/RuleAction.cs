namespace Jalvolor.Api.Model;

/// <summary>
/// Block has the implicit value 1, so moving or inserting a member shifts it.
/// </summary>
public enum RuleAction
{
	/// <summary>
	/// Specifies that an operation is allowed. When used inside a production, indicates that further rules should be evaluated.
	/// </summary>
	Allow = 0,

	/// <summary>
	/// Specifies an operation should be blocked. When used inside a production, indicates that no further rules should be looked at and an operation should be blocked.
	/// </summary>
	Block
}

/// <summary>
/// Log and Continue are independent bits; with both set a matching rule is logged and evaluation
/// goes on.
/// </summary>
[Flags]
public enum RuleFlags
{
	/// <summary>
	/// No rule flags applied.
	/// </summary>
	None = 0,

	/// <summary>
	/// Rule should produce log entries when a matching protection production is identified.
	/// </summary>
	Log = 1,

	/// <summary>
	/// When a rule matches (it has not yet been identified at that point that an operation would be blocked) then the "Continue" flag 
	/// indicates that event processing should continue, otherwise, no further rules should be processed and an operation is allowed.
	/// </summary>
	Continue = 2,
}
