/*
 * Label action enum whose explicit values 0 to 2 fix each member's integer code.
 */
using System.Text.Json;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;

/// <summary>文件标签操作方式（update_file_labels → action）。</summary>
public enum FileLabelAction
{
    Add = 0,
    Reset = 1,
    Remove = 2
}
