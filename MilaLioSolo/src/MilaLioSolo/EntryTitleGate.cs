/*
 * Lets every title through, except that the first of three specific titles passes only once until
 * Reset, since all three share a single shown flag.
 */
namespace MilaLioSolo{using System;
public sealed class EntryTitleGate{
bool shown;
public void Reset(){shown=false;}
public bool Allow(string title){if(title!="喵喵"&&title!="雷鸣瘴泽"&&title!="Mivanix")return true;if(shown)return false;shown=true;return true;}
}}
