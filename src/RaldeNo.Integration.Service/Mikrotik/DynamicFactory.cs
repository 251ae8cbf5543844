using System.Collections.Generic;
using System.Dynamic;

namespace RaldeNo.Integration.Service.Mikrotik
{
    /// <summary>
    /// Cria os objetos dinâmicos (ExpandoObject) que o LinqToMk transforma em palavras da API do MikroTik.
    /// </summary>
    public static class DynamicFactory
    {
        /// <summary>
        /// Objeto vazio de uma sessão (menu) do MikroTik; os campos atribuídos depois viram "=campo=valor" no Insert.
        /// </summary>
        public static dynamic Get(Session session)
        {
            // The "Session" key tells Insert which menu path to use, and it is never sent as a
            // field.
            IDictionary<string, object> obj = GetEx();

            obj.Add("Session", session);

            return obj;
        }

        public static IDictionary<string, object> GetEx()
        {
            return new ExpandoObject();
        }
    }
}
