namespace BellaNo.Domain;

/// <summary>Erreur métier dont le message s'affiche tel quel à l'utilisateur.</summary>
public class BusinessException(string message) : Exception(message);

/// <summary>Action refusée faute de droit.</summary>
public class PermissionDeniedException(string message) : BusinessException(message);
