/*
 * Wraps a RouterOS API connection in a fluent builder that assembles command sentences, sends them
 * and turns the replies into dynamic rows. Callers open the connection with Initialize and close
 * it with Finalize. Between those, Select and Where pile up the proplist and query words in
 * instance fields, and then one terminal call (ToList, First, Insert, Update, Delete,
 * ResetCounters or Execute) sends the sentence. getCommand builds each sentence from the current
 * session, action, attributes, fields and conditions, and clearAll wipes that state after every
 * send, so each terminal call consumes whatever was chained before it. Because all of this is
 * shared mutable state, one instance must not be used by several callers at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RaldeNo.Services.Core;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public class LinqToMk
    {
        #region Private Atributes

        private Session _session = new Session();

        private Action _action;

        /// <summary>
        /// Last error text, readable through Erro. It is cleared at the start of each send, so it
        /// only describes the most recent command.
        /// </summary>
        private string _erro;

        /// <summary>
        /// Value of the "ret" word from the last successful Add. Insert empties it first, so
        /// GetLastId is empty after a failed insert.
        /// </summary>
        private string _id;

        private string[] _fields = new string[0];

        /// <summary>
        /// Attribute words ("=key=value") for add/set. It is filled by Insert or Update and emptied
        /// after each send.
        /// </summary>
        private Dictionary<string, object> _commands = new Dictionary<string, object>();

        /// <summary>
        /// Raw trailing words (queries such as "?=name=x" and "=.id=*3") appended verbatim after
        /// the attributes and proplist.
        /// </summary>
        private List<string> _conditions = new List<string>();

        private ApiMikrotik _mk;

        private string _host;

        private string _username;

        private string _password;

        /// <summary>
        /// Reflects only the last Login result or a Finalize call; the socket itself is never
        /// checked.
        /// </summary>
        private bool _connected = false;

        #endregion

        #region Constructors

        public LinqToMk(string host, string username, string password)
        {
            initialize();

            _host = host;

            _username = username;

            _password = password;

            _connected = false;

            clearError();
        }

        #endregion

        #region Initialize

        private void initialize()
        {
            clearError();

            _fields = new string[0];

            _commands = new Dictionary<string, object>();

            _conditions = new List<string>();

            _session = Session.None;

            _action = Action.None;
        }

        private void clearError()
        {
            _erro = string.Empty;
        }

        private void clearAll()
        {
            _session = Session.None;

            _action = Action.None;

            clearCommands();

            clearConditions();

            clearFields();
        }

        private void clearFields()
        {
            _fields = new string[0];
        }

        private void clearCommands()
        {
            _commands.Clear();
        }

        private void clearConditions()
        {
            _conditions.Clear();
        }

        #endregion

        #region Converts

        /// <summary>
        /// Turns every property of an inserted object into an attribute, except "id" (the router
        /// assigns it) and "Session" (matched case-insensitively). Dictionary.Add throws if a key
        /// is already present in _commands.
        /// </summary>
        private void convertDynamicToCommands(dynamic obj)
        {
            var list = (IDictionary<string, object>)obj;

            foreach (var o in list.Where(x => x.Key != "id").Where(x => x.Key.ToUpper() != "Session".ToUpper()).ToList())
            {
                _commands.Add(o.Key, o.Value);
            }
        }

        /// <summary>
        /// Sends only the properties recorded in UpdateList by the change handler attached in
        /// ParseGetResponse. Using the indexer means a property changed several times is sent once,
        /// with its current value; First throws if a listed name is no longer a property.
        /// </summary>
        private void convertUpdateListToCommands(dynamic obj)
        {
            foreach (var item in (List<string>)obj.UpdateList)
            {
                var items = (IDictionary<string, object>)obj;

                _commands[item] = items.Where(x => x.Key == item).First().Value;
            }
        }

        #endregion

        #region FieldValidate

        /// <summary>
        /// Maps a C#-friendly name to a RouterOS attribute name, e.g. "id" becomes ".id" and
        /// "mac_address" becomes "mac-address". Applying it a second time changes nothing, so
        /// double calls are harmless.
        /// </summary>
        private string fieldValidatePOST(string field)
        {
            if (field == "id")
                field = ".id";

            field = field.Replace("_", "-");

            return field;
        }

        /// <summary>
        /// Inverse direction for reply keys, e.g. ".id" becomes "id" and "bytes-in" becomes
        /// "bytes_in", so they can be used as dynamic member names.
        /// </summary>
        private static string fieldValidateGET(string field)
        {
            return field.Replace(".", "").Replace("-", "_");
        }

        #endregion

        #region Parse Methods Static

        /// <summary>
        /// Processa a resposta da API MikroTik, que vem como uma lista de strings.
        /// A resposta segue o protocolo binário da API, onde cada bloco de resposta
        /// começa com !re e os campos são pares chave=valor.
        /// Exemplo: 
        ///     !re=.id=*3=name=teste=profile=default
        ///     !done
        /// </summary>
        /// <param name="collection">Lista de strings da resposta da API</param>
        /// <param name="words">As palavras de cada sentença da resposta, separadas como vieram (um valor pode conter '=')</param>
        /// <param name="session">Tipo de sessão/comando executado</param>
        /// <param name="error">Mensagem de erro, se houver</param>
        internal static List<dynamic> ParseGetResponse(IEnumerable<string> collection, IEnumerable<string[]> words, Session session, out string error)
        {
            error = string.Empty;
            List<dynamic> lstResponse = new List<dynamic>();

            // Pairs each reply line with its word array; Zip stops at the shorter sequence, and a
            // null collection yields an empty list.
            foreach (var (line, sentence) in (collection ?? Enumerable.Empty<string>()).Zip(words))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("!done", StringComparison.OrdinalIgnoreCase) || line.StartsWith("!empty", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (line.StartsWith("!trap", StringComparison.OrdinalIgnoreCase) || line.StartsWith("!fatal", StringComparison.OrdinalIgnoreCase))
                {
                    // A trap or fatal reply discards any rows already parsed and returns an empty
                    // list with the raw line as the error.
                    error = line;
                    return new List<dynamic>();
                }

                if (!line.StartsWith("!re", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"Resposta inesperada da API MikroTik: {line}";
                    return new List<dynamic>();
                }

                // Skips the "!re" word and splits each remaining word into at most three parts, so
                // "=.id=*3" gives "", ".id", "*3" and a value holding '=' stays whole. Words
                // without a leading '=' split into fewer parts and are dropped, and the key/value
                // pairs are flattened.
                List<string> tokens = sentence.Skip(1).Select(x => x.Split('=', 3)).Where(x => x.Length == 3).SelectMany(x => x.Skip(1)).ToList();
                IDictionary<string, object> objWriteProperties = DynamicFactory.GetEx();

                // Each row carries its Session so Insert, Update and Delete can rebuild the menu
                // path from the row alone.
                objWriteProperties.Add("Session", session);

                while (tokens.Count > 1)
                {
                    string key = fieldValidateGET(tokens[0]);
                    object value = tokens[1];

                    // Add throws on a repeated key within one sentence, which is caught by the
                    // caller's handler.
                    objWriteProperties.Add(key, value);
                    tokens.RemoveRange(0, 2);
                }

                dynamic eo = objWriteProperties;
                // UpdateList is assigned before the handler is attached, so this assignment is not
                // itself recorded as a change.
                eo.UpdateList = new List<string>();

                // Rastreia quais propriedades foram alteradas no comando atual
                (eo as INotifyPropertyChanged).PropertyChanged += (s, args) => eo.UpdateList.Add(args.PropertyName);

                lstResponse.Add(eo);
            }

            return lstResponse;
        }

        #endregion

        #region sendCommand

        /// <summary>
        /// Menu paths end with '/' so the action name can be appended directly. Ping has no
        /// trailing slash, and unmapped sessions give an empty path.
        /// </summary>
        private string getSession(Session session)
        {
            switch (session)
            {
                case Session.User: return "/ip/hotspot/user/";
                case Session.UserActive: return "/ip/hotspot/active/";
                case Session.UserProfile: return "/ip/hotspot/user/profile/";
                case Session.Host: return "/ip/hotspot/host/";
                case Session.IPBindings: return "/ip/hotspot/ip-binding/";
                case Session.WalledGarden: return "/ip/hotspot/walled-garden/";
                case Session.WebProxyAccess: return "/ip/proxy/access/";
                case Session.ToolNetwatch: return "/tool/netwatch/";
                case Session.UserCookie: return "/ip/hotspot/cookie/";
                case Session.Ping: return "/ping";
                default: return string.Empty;
            }
        }

        private string[] getCommand()
        {
            List<string> commands = new List<string>();
            string field = string.Empty;

            // Builds the command word, e.g. Session.User with Action.Print gives
            // "/ip/hotspot/user/print", and Reset_Counters becomes "reset-counters". Action.None
            // interpolates null, leaving just the path.
            commands.Add($"{getSession(_session).ToLower()}{(_action == Action.None ? null : fieldValidatePOST(_action.ToString().ToLower()))}");

            // Comandos AuColetáveis como IP, User Active e campos que nao são configurados
            foreach (var o in _commands)
            {
                field = $"={fieldValidatePOST(o.Key)}={o.Value}";

                commands.Add(field);
            }

            // Campos que desejamos ser devolvidos
            if (_fields.Length != 0)
            {
                // ".id" is always requested first so rows can later be updated or deleted; an
                // explicit "id" in the list is skipped to avoid sending it twice, e.g.
                // Select("name","mac_address") gives "=.proplist=.id,name,mac-address".
                field = ".id";

                foreach (string item in _fields.Where(x => x != "id").ToList())
                {
                    field += $",{fieldValidatePOST(item)}";
                }

                commands.Add($"=.proplist={field}");
            }

            // Conditions go last, so the "=.id=" word added by Update, Delete and ResetCounters
            // follows the attribute words.
            foreach (string o in _conditions)
            {
                commands.Add(o);
            }

            return commands.ToArray();
        }

        /// <summary>
        /// Shared read path. It sends either the raw command or the built sentence, collects the
        /// reply with its word arrays and parses it. Parse errors are stored and logged while the
        /// (empty) list is still returned, and exceptions also end in an empty list, so callers
        /// test Erro rather than catching.
        /// </summary>
        private List<dynamic> sendCommandGET(string[] command = null)
        {
            try
            {
                clearError();

                if (_mk == null)
                    throw new ApplicationException("Api mikrotik não instanciada.");

                if (command == null)
                    _mk.Send(getCommand());
                else
                    _mk.Send(command);

                var words = new List<string[]>();
                var listResponse = _mk.Read(words);

                string parseError;
                var list = ParseGetResponse(listResponse, words, _session, out parseError);

                if (!string.IsNullOrWhiteSpace(parseError))
                {
                    _erro = parseError;
                    ErrorsLogger.LogError("MIKROTIK", $"Resposta de erro da API: {parseError}");
                }

                return list;
            }
            catch (Exception e)
            {
                _erro = e.Message;
                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);
                return new List<dynamic>();
            }
            finally
            {
                // Runs even for raw Execute calls, discarding any Select/Where state chained
                // before them.
                clearAll();
            }
        }

        /// <summary>
        /// Shared write path for add, set, remove and reset-counters. Only the first reply line is
        /// examined. It is split into at most three parts, e.g. "!done=ret=*5" gives "!done",
        /// "ret", "*5", so an add stores "*5" as the new id, while "!trap=message=text" yields the
        /// message text.
        /// </summary>
        private bool sendCommandPOST()
        {
            try
            {
                clearError();

                string[] command = getCommand();

                _mk.Send(command);

                // Any exception here, including a missing reply or a missing third part, lands in
                // the catch and returns false.
                string[] reads = _mk.Read()[0].Split('=', 3);

                if (reads[0].ToLower() == "!done")
                {
                    if (_action == Action.Add) _id = reads[2];

                    return true;
                }
                else if (reads[0].ToLower() == "!trap")
                {
                    _erro = reads[2];

                    ErrorsLogger.LogError("MIKROTIK", $"Erro na leitura de this._mk.Read()[0]; Valor read: {_erro}");

                    return false;
                }
                else
                {
                    _erro = string.Join("=", reads);

                    ErrorsLogger.LogError("MIKROTIK", $"Erro na leitura de this._mk.Read()[0]; Valor read: {_erro}");

                    return false;
                }
            }
            catch (Exception e)
            {
                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                _erro = e.Message;

                return false;
            }
            finally
            {
                clearAll();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates the API object only once and reuses it on later calls; Finalize clears it so the
        /// next Initialize opens a fresh one.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                if (_mk == null)
                    _mk = new ApiMikrotik(_host);

                _connected = _mk.Login(_username, _password);

                return _connected;
            }
            catch (Exception e)
            {
                _erro = e.Message;
                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);
                return false;
            }
        }

        public void Finalize()
        {
            try
            {
                _connected = false;
                _mk?.Close();
            }
            finally
            {
                // Nulled in finally so a failing Close still leaves the instance ready to
                // reconnect.
                _mk = null;
            }
        }

        public bool IsConnected()
        {
            return _connected;
        }

        /// <summary>
        /// Replaces, rather than adds to, any earlier field list.
        /// </summary>
        public LinqToMk Select(params string[] fields)
        {
            _fields = fields;

            return this;
        }

        /// <summary>
        /// Adds an equality query word, e.g. Where("mac_address","AA") gives "?=mac-address=AA".
        /// Repeated calls accumulate until the next send.
        /// </summary>
        public LinqToMk Where(string field, object value)
        {
            _conditions.Add($"?={fieldValidatePOST(field)}={value}");

            return this;
        }

        public LinqToMk Where(string field, object value, Condition condition)
        {
            field = fieldValidatePOST(field);

            switch (condition)
            {
                case Condition.Equal:
                    Where(field, value);
                    break;
                case Condition.GreaterThan:
                    // Produces e.g. "?>bytes-in=100" for Where("bytes_in", 100, GreaterThan).
                    // Condition values not handled in this switch add no word.
                    _conditions.Add($"?>{fieldValidatePOST(field)}={value}");
                    break;
                case Condition.LessThan:
                    _conditions.Add($"?<{fieldValidatePOST(field)}={value}");
                    break;
                default:
                    break;
            }

            return this;
        }

        public List<dynamic> ToList(Session session)
        {
            _session = session;

            _action = Action.Print;

            try
            {
                return sendCommandGET();
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                return new List<dynamic>();
            }
        }

        /// <summary>
        /// Returns the parsed List&lt;dynamic&gt;; because sendCommandGET catches its own errors,
        /// failures usually come back as an empty list rather than null.
        /// </summary>
        public object Execute(string[] command)
        {
            try
            {
                return sendCommandGET(command);
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                return null;
            }
        }

        /// <summary>
        /// Returns only the first row of whatever the action replies with, or null when there are
        /// none.
        /// </summary>
        public dynamic First(Session session, Action action)
        {
            _session = session;

            _action = action;

            try
            {
                var list = sendCommandGET();

                if (list.Count > 0)
                    return list.First();
                else
                    return null;
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                return null;
            }
        }

        public dynamic First(Session session)
        {
            _session = session;

            _action = Action.Print;

            try
            {
                var list = sendCommandGET();

                if (list.Count > 0)
                    return list.First();
                else
                    return null;
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                return null;
            }
        }

        /// <summary>
        /// The object's properties become the attributes, and its Session property picks the menu.
        /// On success GetLastId returns the id the router assigned.
        /// </summary>
        public bool Insert(dynamic obj)
        {
            _id = string.Empty;

            convertDynamicToCommands(obj);

            _session = obj.Session;

            _action = Action.Add;

            try
            {
                var ret = sendCommandPOST();

                if (!ret)
                    ErrorsLogger.LogError("MIKROTIK", $"Retorno da interface ao comando Insert: {_erro}");

                return ret;
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk comando INSERT", e);

                return false;
            }
        }

        /// <summary>
        /// Expects a row produced by ParseGetResponse, because it needs both UpdateList and id.
        /// Only changed properties are sent, and the row is addressed by its ".id" word.
        /// </summary>
        public bool Update(dynamic obj)
        {
            convertUpdateListToCommands(obj);

            _action = Action.Set;

            _session = obj.Session;

            try
            {
                _conditions.Add(string.Format("=.id={0}", obj.id));
                var ret = sendCommandPOST();

                if (!ret)
                    ErrorsLogger.LogError("MIKROTIK", $"Retorno da interface ao comando UPDATE: {_erro}");

                return ret;
            }
            catch (Exception e)
            {
                _erro = e.Message;
                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);
                return false;
            }
        }

        /// <summary>
        /// Remover uma entidade do Mikrotik
        /// </summary>
        /// <param name="obj">Entidade a ser removida</param>
        /// <returns>True ou False conforme o resultado do comando</returns>
        public bool Delete(object obj)
        {
            try
            {
                var entity = obj as IDictionary<string, object>;

                object session;

                // Nothing is sent unless the object is a dictionary carrying a real Session value
                // and a non-blank id; otherwise false is returned with Erro set.
                if (entity == null || !entity.TryGetValue("Session", out session) || !(session is Session))
                {
                    _erro = "Objeto recebido sem uma sessão MikroTik válida; remoção não executada.";
                    ErrorsLogger.LogError("MIKROTIK", _erro);
                    return false;
                }

                _action = Action.Remove;

                _session = (Session)session;

                object id;

                if (!entity.TryGetValue("id", out id) || string.IsNullOrWhiteSpace(Convert.ToString(id)))
                {
                    _erro = "Resposta do MikroTik sem identificador interno (.id); remoção não executada.";
                    ErrorsLogger.LogError("MIKROTIK", _erro);
                    return false;
                }

                _conditions.Add(string.Format("=.id={0}", id));

                var ret = sendCommandPOST();

                if (!ret)
                    ErrorsLogger.LogError("MIKROTIK", $"Retorno da interface ao comando DELETE: {_erro}");

                return ret;
            }
            catch (Exception e)
            {
                _erro = e.Message;
                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);
                return false;
            }
            finally
            {
                // Also resets the action and session set before a failed id check, so no
                // half-built state leaks into the next call.
                clearAll();
            }
        }

        /// <summary>
        /// Always targets hotspot users, sending "/ip/hotspot/user/reset-counters" with "=.id="
        /// plus the given id.
        /// </summary>
        public bool ResetCounters(string idMikrotik)
        {
            _action = Action.Reset_Counters;

            _session = Session.User;

            try
            {
                _conditions.Add(string.Format("=.id={0}", idMikrotik));
                var ret = sendCommandPOST();

                if (!ret)
                    ErrorsLogger.LogError("MIKROTIK", $"Retorno da interface ao comando RESETCOUNTERS: {_erro}");

                return ret;
            }
            catch (Exception e)
            {
                _erro = e.Message;

                ErrorsLogger.LogError("MIKROTIK", "Erro na classe LinqToMk", e);

                return false;
            }
        }

        public string GetLastId()
        {
            return _id;
        }

        #endregion

        #region Properties

        public string Erro
        {
            get { return _erro; }
        }

        #endregion
    }
}
