using System.Security.Cryptography;
using System.Text.Json;

namespace RenameAndReorder.Core;

public enum ProStorePurchaseOutcome { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError, Unknown }
