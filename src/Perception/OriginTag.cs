namespace Veldetix.Perception;

/// <summary>Provenienza di un oggetto (UserString 'veldetix.origin', vedi Provenance).</summary>
public enum OriginTag { Baseline, AiCreated, UserModified, AiUserModified, Frozen, Speculative, Unknown }

/// <summary>Esito di TouchPermissionPolicy.Check.</summary>
public enum TouchDecision { Allowed, Denied, RequiresApproval }
