/*
 * Returns a device id that lasts across runs: a non-empty stored id is reused, otherwise a new one
 * is built and stored.
 */
using System;
using System.Security.Cryptography;
using Resources;

namespace Alretix.Updater.Services
{
    public static class DeviceService
    {
        public static string GetDeviceId()
        {
            // 레지스트리에 저장된 Machine GUID가 있으면 그것을 사용
            string existingId = RegistryService.LoadDeviceId();
            if (!string.IsNullOrEmpty(existingId))
            {
                return existingId;
            }

            // 없으면 새로운 GUID 생성
            string newId = StringTable.GetString278() + Guid.NewGuid().ToString().ToUpper();
            
            // 레지스트리에 저장
            RegistryService.SaveDeviceId(newId);
            
            return newId;
        }
    }
}
