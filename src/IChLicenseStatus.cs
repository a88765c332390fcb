using ValvoVia;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;


namespace Drabedex
{
    /// <summary>
    /// 라이선스 상태 관리를 위한 클래스
    /// </summary>
    class IChLicenseStatus
    {
        /// <summary>
        /// 라이선스 상태 표시 색상. 
        /// </summary>
        public static readonly Color AlertColor = Color.FromArgb(255, 134, 27, 45);

        /// <summary>
        /// 라이선스 상태 표시 색상. 
        /// </summary>
        public static readonly Color GreenColor = Color.FromArgb(255, 24, 106, 59);


        #region 라이선스 관련 필드 및 프로퍼티
        /// <summary>
        /// 라이선스의 체험 모드 여부를 반환한다. 라이선스 키 구하기 전 체험 모드. 
        /// </summary>
        public bool IsTrialMode { get; private set; }


        /// <summary>
        /// 체험판 사용 시간(단위: 시간, 현재 24 시간.)
        /// </summary>
        public const double   TrialPeriodHours = 24;


        /// <summary>
        /// 체험판 사용 시간(문장)
        /// </summary>
        public const string   TrialPeriodText = "24 hours";


        /// <summary>
        /// 체험 모드 표시 문자열
        /// </summary>
        public const string   TrialModeString = "Trial mode";


        /// <summary>
        /// [라이선스] 또는 [체험 모드] 라벨
        /// </summary>
        public string StatusLabel { get; private set; }

        /// <summary>
        /// 라이선스 키 보유 시 : 사용자의 사용자명
        /// 라이선스 키 없을 시 : [만료됨 또는 유효하지 않음/Expired or Invalid]
        /// </summary>
        public string StatusText { get; private set; }
        
        /// <summary>
        /// 라이선스 키 보유 시 : 라이선스 수량 정보 문자열
        /// </summary>
        public string StatusSubText { get; private set; }


        /// <summary>
        /// 라이선스 상태 표시 배경 색상
        /// </summary>
        public Brush StatusBackground { get; private set; }


        /// <summary>
        /// 상태 표시 아이콘(StatusLabel 있는 경우만 반환)
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (string.IsNullOrEmpty(StatusLabel))
                    return null;

                if (IsTrialMode) return _CONST_strIcon_WARNING;
                else             return _CONST_strIcon_OK;
            }
        }


        /// <summary>
        /// WPF 프로그램 시작된 시각
        /// </summary>
        private static DateTimeOffset   m_DTO_AppStart = DateTimeOffset.Now;



        /// <summary>
        /// 체험판 사용 시간 초과 여부
        /// </summary>
        public bool IsTrialPeriodExpired
        {
            get
            {
                if (IsTrialMode)
                    return (DateTimeOffset.Now - m_DTO_AppStart).TotalHours >= TrialPeriodHours;
                else
                    return false;
            }
        }


        private const string _CONST_strIcon_ERROR    = "\uE783";
        private const string _CONST_strIcon_WARNING  = "\uE7BA";
        private const string _CONST_strIcon_OK       = "\uE930";


        const string _CONST_strLicenseStatus = "LICENSE STATUS";
        const string _CONST_strActive        = "Active";
        const string _CONST_strInvalid       = "Expired or Invalid";


        /// <summary>
        /// 프로그램당 한 개의 인스턴스만 허용하기 위한 프로세스 간 공유 Mutex
        /// 창조안: GUID 8자리-4자리-4자리-4자리-12자리, GUID 예: 11F2B329-C35C-4A2D-B6AF-D5A9CDB7C3D6, 참고: https://en.wikipedia.org/wiki/Universally_unique_identifier
        /// </summary>
        private static Mutex   m_MUTEX_AppInst = null;

        private const string   _CONST_strAppInstMutexName = "11F2B329-C35C-4A2D-B6AF-D5A9CDB7C3D6";


        private string    m_strLastErrorMsg;
        #endregion


        /// <summary>
        /// 생성자
        /// </summary>
        public IChLicenseStatus()
        {
            IsTrialMode = true;     // 초기값
        }


        /// <summary>
        /// 작업 중 발생한 에러 메시지를 문자열로 얻어내면서 현재 에러 메시지를 null 로 초기화
        /// </summary>
        /// <returns>에러 메시지(에러 메시지 없으면 null)</returns>
        public string ClearLastError()
        {
            string  strErrorMsg = null;

            if (!string.IsNullOrEmpty(m_strLastErrorMsg))
            {
                strErrorMsg        = m_strLastErrorMsg;
                m_strLastErrorMsg  = null;
            }

            return strErrorMsg;
        }


        /// <summary>
        /// 라이선스 체크 또는 활성이 실패했을 때 사용할 에러 메시지를 설정한다.
        /// </summary>
        private void SetLastError(string strErrorMsg)
        {
            m_strLastErrorMsg = strErrorMsg;
        }


        /// <summary>
        /// 비동기 방식으로 라이선스 상태 초기화. 
        /// Program 에서 본 객체 생성 직후 호출
        /// </summary>
        /// <returns>성공 여부</returns>
        public async Task<bool>   InitAsync()
        {
            if (await UpdateAsync())
            {
                if (IsTrialMode)
                {
                    // 무인 라이선스 활성화 확인 시도
                    if (LicenseKeyHelper.CheckUnattendedLicenseActivation())
                    {
                        if (await UpdateAsync())
                        {
                            if (!IsTrialMode)
                                return true;        // 성공으로 종료
                        }
                        else
                            return false;
                    }


                    bool  bCreatedNew;

                    m_MUTEX_AppInst = new Mutex(true, _CONST_strAppInstMutexName, out bCreatedNew);
                    if (!bCreatedNew)
                    {
                        // Drabedex 다른 인스턴스 이미 활성화되어 있으므로 다른 인스턴스 이미 실행 중인 에러 메시지 표시

                        string  strErrorMsg = ClearLastError();

                        if (strErrorMsg != null && !string.IsNullOrEmpty(strErrorMsg))
                             Controls.ChTrialModeInfoPane.ShowErrorWindow(strErrorMsg, "Drabedex");
                        else
                             Controls.ChTrialModeInfoPane.ShowErrorWindow_NoMultiInstances();

                        return false; // 이미 실행되었다면 Drabedex 프로그램 종료
                    }
                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// 프로그램 종료 시 호출(인스턴스 Mutex 해제)
        /// </summary>
        public void OnAppExit()
        {
            try
            {
                if (m_MUTEX_AppInst != null)
                {
                    m_MUTEX_AppInst.ReleaseMutex();
                    m_MUTEX_AppInst.Dispose();
                }
            }
            catch
            {
                // 숨김
            }
        }


        #region 라이선스 정보 업데이트
        /// <summary>
        /// 현재 라이선스 정보로 상태 갱신. 
        /// </summary>
        /// <returns>업데이트 성공 여부</returns>
        public Task<bool>   UpdateAsync()
        {
            ClearLastError();

            try
            {
                string  strUserName, strLicenseCount;

                if (GetLicenseInfo(out strUserName, out strLicenseCount))
                {   // 라이선스 정보 있다면
                    UpdateStatus(false, GreenColor, null, strUserName, strLicenseCount);   // 라이선스 등록 상태
                    return Task.FromResult<bool>(true);
                }
            }
            catch (Exception ee)
            {   // 라이선스 정보 없을 때
                SetLastError(Win32Helper.GetErrorMessage(ee));
            }

            UpdateStatus(true, AlertColor, _CONST_strLicenseStatus, _CONST_strInvalid);  // 유효하지 않거나 만료됨
            return Task.FromResult<bool>(true);
        }


        /// <summary>
        /// 저장된 라이선스 키에서 쿼리 수행
        /// </summary>
        /// <returns>성공시 아웃 매개 변수 값이 설정됨</returns>
        public static bool   GetLicenseInfo(out string strUserName, out string strLicenseCount)
        {
            IChLicenseKey  objLicenseKey = LicenseKeyHelper.LoadLicenseKey();

            if (objLicenseKey != null)
            {
                strUserName     = objLicenseKey.UserName;
                strLicenseCount = "(Single Lic.)";
                if (objLicenseKey.LicenseCount == 0)
                    strLicenseCount = "(Site Lic.)";
                else if (objLicenseKey.LicenseCount > 1)
                    strLicenseCount = string.Format("(Multi/{0} Lic.)", objLicenseKey.LicenseCount);

                return true;
            }
            else
            {
                strUserName = strLicenseCount = string.Empty;
                return false;
            }
        }
        #endregion


        private void   UpdateStatus(bool bIsTrialMode, Color clBackground, string strStatusLabel, string strStatusText, string strStatusSubText = null)
        {
            IsTrialMode       = bIsTrialMode;
            StatusLabel       = strStatusLabel;
            StatusText        = strStatusText;
            StatusSubText     = strStatusSubText;
            StatusBackground  = new SolidColorBrush(clBackground);

            StatusBackground.Freeze();  // WPF 는 앱 라이프 사이클 내내 동일한 브러쉬 객체 참조한다면 freeze해서 메모리 절약-성능 향상시키도록 함(ref. https://msdn.microsoft.com/en-us/library/ms750509(v=vs.110).aspx)
        }
    }
}
