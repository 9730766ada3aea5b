using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin
{
    /// <summary>
    /// 시작상태 데이터 인터페이스
    /// </summary>
    public interface IStartupStateRecord : IPluginRecord
    {
        /// <summary>
        /// 상태
        /// </summary>
        StartupStateTypes State { get; }

        /// <summary>
        /// 실행속도 (StartupState.RunSpeed 값을 초기값으로 설정해야한다.)
        /// </summary>
        int RunSpeed { get; set; }
    }

    /// <summary>
    /// 시작시 실행 매크로
    /// </summary>
    public enum StartupStateTypes
    {
        /// <summary>
        /// This enum is not [Flags]. RunSpeed 0b1010 (10) equals StartupApplication |
        /// CreateDateTime, and RunMoveSpeed 0b1101 (13) contains StartupApplication, so bit tests
        /// overlap.
        /// </summary>
        CreateVersion = 0b0001
        , CreateDateTime = 0b0010
        , DisplaysSize = 0b0100
        , StartupApplication = 0b1000 // 실행된 앱
        , RunSpeed = 0b1010
        , RunMoveSpeed = 0b1101
    }
}
