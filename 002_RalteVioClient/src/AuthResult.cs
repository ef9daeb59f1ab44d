using RalteVio.Shared.Protocol;

namespace RalteVio.Client
{
    /// <summary>Результат попытки входа провайдером.</summary>
    public sealed class AuthResult
    {
        public bool Ok;
        public string Message;
        public string ProviderId;
        public string DisplayName;

        public static AuthResult Success(string provider, string name, string message)
        {
            return new AuthResult { Ok = true, ProviderId = provider, DisplayName = name, Message = message };
        }

        public static AuthResult Fail(string provider, string message)
        {
            return new AuthResult { Ok = false, ProviderId = provider, Message = message };
        }
    }

    /// <summary>Общее окружение для провайдеров входа: чем они могут пользоваться.</summary>
    public sealed class AuthContext
    {
        public BackendClient Backend;

        /// <summary>Имя, которое игрок уже набрал на экране входа.</summary>
        public string DisplayName;
    }
}
