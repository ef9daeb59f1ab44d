/*
 * Declares a login provider with an id, title and availability flag; Login reports its result
 * through a callback, not a return value.
 */
using System;

namespace RalteVio.Client
{
    /// <summary>Login provider contract.</summary>
    public interface IAuthProvider
    {
        string Id { get; }
        string Title { get; }
        bool IsAvailable { get; }

        void Login(Action<AuthResult> callback);
    }
}
