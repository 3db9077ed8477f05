/*
 * Icon identifiers numbered from zero through Heart, then restarting at 1000 with ShieldCheck and
 * counting upward. The later icons therefore never share a value with the first block.
 */
namespace VelriLia.Views;

public enum ThinIcon
{
    Assistant, Menu, Search, Back, Mail, Calendar, More, Sent, Spam, RuleFolder,
    Translate, Settings, Delete, Add, ChevronLeft, ChevronRight, Task, Attachment,
    User, Contrast, Close, Windows, Performance, Palette, Refresh, ChevronDown,
    Monitor, Sun, Moon, Check, Edit, TaskSquare, Document, Download, Expand,
    FitWidth, Sliders, Telegram, Clock, Globe, Shield, Lock, DragHandle, Home,
    Eye, SendMail, Help, WindowClose, Owl, Bell, Beep, Play, Share, Cloud, Phone,
    Tablet, LegalTerms, LegalPrivacy, LegalConsent, LegalDataMap,
    LegalAccountDeletion, LegalOperator, LegalDataGuide, ShieldBug, Subscription,
    Info, Heart,
    ShieldCheck = 1000,
    Eraser,
    BottomPanel,
    Pause,
    ExternalLink
}
