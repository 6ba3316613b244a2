/*
 * Five document recovery actions: Load, Retain, Clean, Conflict, Fail.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
namespace PyEditor.Core.Text;

public enum DocumentRecoveryAction { Load, Retain, Clean, Conflict, Fail }
