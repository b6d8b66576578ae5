namespace bos_updater_ng
{
    /* константы, необходимые для обмена данными с программой обновления
    */

    public enum ValueCode
    {
        /// <summary>
        /// Запрос/ответ о скорости загрузки
        /// </summary>
        VC_DOWNLOAD_SPEED,
        /// <summary>
        /// Запрос/ответ о скорости раздачи
        /// </summary>
        VC_UPLOAD_SPEED,
        /// <summary>
        /// Запрос/ответ об объеме закачки
        /// </summary>
        VC_ESTIMATED_SIZE,
        /// <summary>
        /// Запрос/ответ о скачанном объеме
        /// </summary>
        VC_DOWNLOADED_SIZE,
        /// <summary>
        /// Запрос/ответ о текущей стадии обновления
        /// </summary>
        VC_UPDATE_STAGE,
        /// <summary>
        /// Запрос/ответ о прогрессе обновления
        /// </summary>
        VC_PROGRESS,
        /// <summary>
        /// Запрос/ответ о количестве пиров
        /// </summary>
        VC_PEER_NUMBER,
        /// <summary>
        /// Запрос/ответ о количестве сидов
        /// </summary>
        VC_SEED_NUMBER,
        /// <summary>
        /// Запрос/ответ включен ли торрент
        /// </summary>
        VC_ENABLE_TORRENT,
        /// <summary>
        /// Запрос/ответ включен ли UDP трекер
        /// </summary>
        VC_ENABLE_UDP,
        /// <summary>
        /// Запрос/ответ о порте торрента
        /// </summary>
        VC_TORRENT_PORT,
        /// <summary>
        /// Запрос/ответ о режиме работы - раздаем или нет
        /// </summary>
        VC_ALLOW_SEEDING,
        /// <summary>
        /// Сигнал завершения
        /// </summary>
        VC_KILL_SIGNAL,
        /// <summary>
        /// Запрос/ответ нужно ли обновить конфиг
        /// </summary>
        VC_NEED_RELOAD_CONFIG
    }

    /// <summary>
    /// Перечисление стадий процесса обновления.
    /// </summary>
    public enum UpdateStage
    {
        /// <summary>
        /// These numbers are exchanged with the updater process, so existing values must not
        /// change.
        /// </summary>
        IL2_UPDATE_NONE = 0,
        IL2_UPDATE_GET_LATEST_VERSION,
        IL2_UPDATE_STARTED,
        IL2_UPDATE_RECOVERYCHECKSUM,
        IL2_UPDATE_GET_SNAPSHOT,
        IL2_UPDATE_GET_PATCHESINFO,
        IL2_UPDATE_GET_PATCHES,
        IL2_UPDATE_APPLY,
        IL2_UPDATE_OK,
        IL2_UPDATE_FAILED,
        IL2_UPDATE_PRE_ACTIONS,
        IL2_UPDATE_POST_ACTIONS,
        /// <summary>
        /// 12 and 15 are skipped, so the numbering jumps here and after CACHE_CHECK (14).
        /// </summary>
        IL2_UPDATE_ABORT = 13,
        IL2_UPDATE_CACHE_CHECK,
        /// <summary>
        /// SEED and EXTRACTING follow as 17 and 18.
        /// </summary>
        IL2_UPDATE_TORRENT = 16,
        IL2_UPDATE_SEED,
        IL2_UPDATE_EXTRACTING,
    }

}
