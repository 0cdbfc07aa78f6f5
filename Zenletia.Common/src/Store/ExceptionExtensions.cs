/*
 * Stores a repository call's method, item name, item id as a string and operation in the
 * exception's Data under the constant keys, overwriting earlier entries, and returns the same
 * exception so it can be thrown inline.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zenletia.Common.Store;

public static class ExceptionExtensions {
  public const string Method = nameof(Method);
  public const string ItemName = nameof(ItemName);
  public const string ItemId = nameof(ItemId);
  public const string Operation = nameof(Operation);

  public static Exception SetData(this Exception exception, string method, string itemName, UniqueId itemId, RepositoryOperation operation) {
    System.Collections.IDictionary data = exception.Data;
    data[Method] = method;
    data[ItemName] = itemName;
    data[ItemId] = itemId.ToString();
    data[Operation] = operation;
    return exception;
  }
}
