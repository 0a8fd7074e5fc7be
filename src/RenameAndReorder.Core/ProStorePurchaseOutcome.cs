/*
 * Lists the possible results of a Pro store purchase request.
 */
namespace RenameAndReorder.Core;

public enum ProStorePurchaseOutcome { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError, Unknown }
