namespace Dratafen.Engine;

/// Where a line came from.
public enum LineSource { CacheExact, CacheFuzzy, Server, ServerCached, LiveUpdate, Fingerprint, Pack }

/// The trial notices.
public enum TrialNotice { None, Ineligible, Unverified }

/// Which translator leads.
public enum QuickMode { Apple, Deepseek }
