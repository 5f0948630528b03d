/*
 * Request bodies for account deletion: one asks for a code by email, the other confirms with email
 * and code.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;

internal sealed record AccountDeleteRequestOtpRequest(string Email);

internal sealed record AccountDeleteConfirmRequest(string Email, string Code);
