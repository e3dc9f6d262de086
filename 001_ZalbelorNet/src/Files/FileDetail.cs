using System.Text.Json;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;
